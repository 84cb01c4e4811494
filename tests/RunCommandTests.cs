/*
 * Starts the built service executable under mono as a child process with the run command and a
 * mode of serviceonly, webonly or both. It then checks, from the console output and from HTTP
 * requests to the web port, which parts came up. RunningProgram writes a temporary configuration
 * naming the test database, or an unused port when the database must be unreachable. The same file
 * holds free loopback ports for the web server and messenger, and its path is passed through an
 * environment variable. Standard output and error are gathered into one buffer that the waits
 * poll; Dispose stops the process and deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// The run command's modes, started as users start the program: mono out/service/BuildMaster.Service.exe,
    /// with a configuration of the test's own (the test database, free loopback ports).
    /// </summary>
    [Collection("Database")]
    public sealed class RunCommandTests
    {
        /// <summary>
        /// Resolves out/service/BuildMaster.Service.exe three folders above the test binaries'
        /// folder.
        /// </summary>
        private static readonly string ServiceExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "out", "service", "BuildMaster.Service.exe"));
        /// <summary>
        /// These are lines the program prints when its service part and its web server start; the
        /// tests look for them in the output.
        /// </summary>
        private const string ServiceStarted = "Starting the messenger...";
        private const string WebServerStarted = "Looking for web app at:";

        public RunCommandTests(TestDatabase database)
        {
        }

        [Fact]
        public void ServiceOnlyStartsTheServiceAndNoWebServer()
        {
            using (var run = new RunningProgram("serviceonly"))
            {
                Assert.True(run.WaitForOutput(ServiceStarted), run.Output);
                Assert.DoesNotContain(WebServerStarted, run.Output);
                // Get returns null when no HTTP answer comes, which shows that nothing serves the
                // web port.
                Assert.Null(run.Get("/"));
            }
        }

        [Fact]
        public void WebOnlyAnswersOverHttp()
        {
            using (var run = new RunningProgram("webonly"))
            {
                Assert.NotNull(run.WaitForHttpAnswer());
                Assert.DoesNotContain(ServiceStarted, run.Output);
            }
        }

        [Fact]
        public void BothStartsTheServiceAndAnswersOverHttp()
        {
            using (var run = new RunningProgram("both"))
            {
                Assert.NotNull(run.WaitForHttpAnswer());
                Assert.True(run.WaitForOutput(ServiceStarted), run.Output);
            }
        }

        [Fact]
        public void WithoutItsDatabaseTheServiceReportsItAndKeepsRunning()
        {
            using (var run = new RunningProgram("both", databaseReachable: false))
            {
                // The connection error must be printed, and the web server must still answer
                // afterwards.
                Assert.True(run.WaitForOutput("Could not connect to the BuildMaster database."), run.Output);
                Assert.NotNull(run.WaitForHttpAnswer());
            }
        }

        private sealed class RunningProgram : IDisposable
        {
            private readonly Process process;
            private readonly StringBuilder output = new StringBuilder();
            /// <summary>
            /// Each instance gets its own temporary path, so no two runs share a configuration.
            /// </summary>
            private readonly string configPath = Path.Combine(Path.GetTempPath(), "buildmaster-run-" + Guid.NewGuid().ToString("N") + ".config");
            private readonly int webPort = FreePort();

            /// <param name="databaseReachable">false: the connection string names a port that nothing listens on.</param>
            public RunningProgram(string mode, bool databaseReachable = true)
            {
                // When the database must be unreachable, the connection string names a port that
                // was just freed and has no listener.
                File.WriteAllText(this.configPath,
                    "<BuildMasterConfig>" +
                    $"<ConnectionString>{(databaseReachable ? SharedConfig.ConnectionString : "Host=localhost;Port=" + FreePort())}</ConnectionString>" +
                    $"<WebServer Enabled=\"true\" Urls=\"http://localhost:{this.webPort}/\" />" +
                    $"<Messenger Endpoint=\"tcp://127.0.0.1:{FreePort()}\" Key=\"tests\" />" +
                    "</BuildMasterConfig>");

                var start = new ProcessStartInfo("mono", $"\"{ServiceExe}\" run {mode}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // The child process reads its configuration file path from this variable.
                start.EnvironmentVariables[SharedConfig.PathVariable] = this.configPath;
                this.process = new Process { StartInfo = start };
                // Both handlers run on other threads, so they and Output lock the same builder.
                this.process.OutputDataReceived += (s, e) => { lock (this.output) this.output.AppendLine(e.Data); };
                this.process.ErrorDataReceived += (s, e) => { lock (this.output) this.output.AppendLine(e.Data); };
                this.process.Start();
                // Asynchronous reading starts right after Start, so both streams are read as the
                // child writes rather than left to fill.
                this.process.BeginOutputReadLine();
                this.process.BeginErrorReadLine();
            }

            public string Output { get { lock (this.output) return this.output.ToString(); } }

            public bool WaitForOutput(string text)
            {
                // Polls every 100 ms for up to 300 tries, about 30 seconds, and stops early if the
                // process exits. The check after the loop catches text written just before exit.
                for (int i = 0; i < 300 && !this.process.HasExited; i++)
                {
                    if (this.Output.Contains(text))
                        return true;
                    Thread.Sleep(100);
                }
                return this.Output.Contains(text);
            }

            /// <summary>The status of the first answer to GET / within 30 seconds, or null.</summary>
            public HttpStatusCode? WaitForHttpAnswer()
            {
                // Makes up to 60 tries, half a second apart, and each request may itself wait up
                // to 10 seconds.
                for (int i = 0; i < 60 && !this.process.HasExited; i++)
                {
                    var status = this.Get("/");
                    if (status != null)
                        return status;
                    Thread.Sleep(500);
                }
                return null;
            }

            public HttpStatusCode? Get(string path)
            {
                var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{this.webPort}{path}");
                request.Timeout = 10000;
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                        return response.StatusCode;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response)
                {
                    // An error status such as 404 or 500 still counts as an answer, so its code is
                    // returned; any other web failure gives null.
                    return response.StatusCode;
                }
                catch (WebException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Binding to port 0 gets a free loopback port from the system; the port is released so
            /// the child can take it.
            /// </summary>
            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            public void Dispose()
            {
                if (!this.process.HasExited)
                {
                    this.process.Kill();
                    // Waits up to 10 seconds for the killed process to exit before it is disposed
                    // and the configuration file deleted.
                    this.process.WaitForExit(10000);
                }
                this.process.Dispose();
                File.Delete(this.configPath);
            }
        }
    }
}
