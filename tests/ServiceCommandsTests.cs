/*
 * Runs the install, uninstall and URL reservation commands through the program's console entry,
 * then checks exit codes, console text and the recorded results. Each test instance points the
 * records variable at a fresh temp folder in its constructor. Dispose restores the earlier value
 * and deletes that folder. Run swaps the console writers for one call, so output and error hold
 * only what that command wrote. InstalledServices reads service names back from the XML file in
 * the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// The service and URL reservation commands, run as Main runs them. The stand-ins' records go to a
    /// folder of the test's own. The install commands read the service name from the database.
    /// </summary>
    [Collection("Database")]
    public sealed class ServiceCommandsTests : IDisposable
    {
        private const string RecordsVariable = "PRIVOBEX_WINDOWSSERVICES_DATA";
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart. Nothing here creates the folder,
        /// so Dispose checks that it exists before deleting it.
        /// </summary>
        private readonly string recordsFolder = Path.Combine(Path.GetTempPath(), "buildmaster-tests-winsvc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is built, before the constructor changes the variable, so Dispose
        /// can put back the earlier value; a null value removes the variable.
        /// </summary>
        private readonly string oldRecordsFolder = Environment.GetEnvironmentVariable(RecordsVariable);

        public ServiceCommandsTests(TestDatabase database)
        {
            Environment.SetEnvironmentVariable(RecordsVariable, this.recordsFolder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(RecordsVariable, this.oldRecordsFolder);
            if (Directory.Exists(this.recordsFolder))
                Directory.Delete(this.recordsFolder, true);
        }

        private static int Run(out string output, out string error, params string[] args)
        {
            var oldOut = Console.Out;
            var oldError = Console.Error;
            var outWriter = new StringWriter();
            var errorWriter = new StringWriter();
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                return ConsoleApplication.Run(typeof(Program), args);
            }
            finally
            {
                // Runs even when the command throws, so the real console writers come back and
                // output and error are filled in either case.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = outWriter.ToString();
                error = errorWriter.ToString();
            }
        }

        private string[] InstalledServices()
        {
            var path = Path.Combine(this.recordsFolder, "WindowsServices.xml");
            // With no file yet, nothing has been recorded, so the result is an empty array.
            if (!File.Exists(path))
                return new string[0];
            // Takes each Service element's Name attribute; an element without one gives null.
            return XElement.Load(path).Elements("Service").Select(e => (string)e.Attribute("Name")).ToArray();
        }

        [Fact]
        public void InstallThenUninstallLeavesNoService()
        {
            // Read before the commands run; both the install text and the recorded service must
            // carry this name.
            var serviceName = BuildMasterConfig.Service.Name;

            var exitCode = Run(out var output, out var error, "install", "--userName=buildmaster", "--password=secret");

            Assert.Equal(0, exitCode);
            Assert.Equal("", error);
            Assert.Contains($"Installing {serviceName} service...", output);
            Assert.Contains("Service installed.", output);
            Assert.Equal(new[] { serviceName }, this.InstalledServices());

            exitCode = Run(out output, out error, "uninstall");

            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("Unable to remove service", error);
            Assert.Contains($"Removing {serviceName} service...", output);
            Assert.Contains("Service removed.", output);
            Assert.Empty(this.InstalledServices());
        }

        [Fact]
        public void ReservedUrlIsListedUntilDeleted()
        {
            const string url = "http://localhost:8622/";
            // The reservation is reported and listed as the URL followed by the account it is
            // reserved for.
            var reservation = url + @" (NT AUTHORITY\NETWORK SERVICE)";

            var exitCode = Run(out var output, out var error, "reserveurls", "--urls=" + url);
            Assert.Equal(0, exitCode);
            Assert.Equal("", error);
            Assert.Contains("Reserved " + reservation, output);

            // The exit code is not checked here; only the listing text matters.
            Run(out output, out _, "listreservations");
            Assert.Contains(reservation, output);

            exitCode = Run(out output, out error, "deletereservations", "--urls=" + url);
            Assert.Equal(0, exitCode);
            Assert.Equal("", error);
            Assert.Contains("Deleted " + url, output);

            Run(out output, out _, "listreservations");
            Assert.DoesNotContain(url, output);
        }

        [Fact]
        public void ReserveUrlsWithoutUrlFails()
        {
            var exitCode = Run(out _, out var error, "reserveurls");

            // Without a --urls argument the command returns -1 and writes the message to the error
            // stream.
            Assert.Equal(-1, exitCode);
            Assert.Contains("URL must be specified to make a reservation.", error);
        }
    }
}
