/*
 * Provides the command-line entry point that dispatches to commands for running the service and
 * web server, installing or removing them as Windows services, resetting the Admin account and
 * managing HTTP.SYS URL reservations. Main sets the application identity and shared configuration,
 * rewrites old slash-style arguments into the current syntax, then hands control to
 * ConsoleApplication.Run. The install commands register the executable with a "run" command line,
 * so an installed service re-enters Run with runAsService set. Run then chooses between the
 * service, the web server or both, either under the Service Control Manager or interactively until
 * Ctrl+C.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.Consolation;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;
using Privobex.WindowsServices;
using Privobex.Web.Server;
using Microsoft.Win32;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    public static class Program
    {
        /// <summary>
        /// Selects what Run starts; Both starts only the service when the integrated web server is
        /// disabled.
        /// </summary>
        public enum WebServerMode
        {
            Both,
            ServiceOnly,
            WebOnly,
        }

        [ConsoleCommand("run")]
        [Description("Runs the BuildMaster service and/or the BuildMaster web server interactively.")]
        public static void Run(
            [PositionalArgument][Description("May be \"serviceonly\", \"webonly\", or \"both\".")] WebServerMode mode = WebServerMode.Both,
            [Browsable(false)][ConsoleAlias("s")] bool runAsService = false,
            [Description("Additional URLs to use when running the integrated web server.")] string urls = null,
            [Browsable(false)] bool linuxContainer = false,
            [ConsoleAlias("node-name")] string nodeName = null)
        {
            // The variable is set for this process only, so it is not seen by other processes.
            if (!string.IsNullOrEmpty(nodeName))
                Environment.SetEnvironmentVariable("BUILDMASTER_NODE_NAME", nodeName, EnvironmentVariableTarget.Process);

            // Messengers are added before any start-up work so that errors raised during start-up
            // are recorded.
            Logger.TryAddMessenger<DatabaseErrorMessenger>();
            Logger.TryAddMessenger<PipeMessenger>();

            GlobalBuildMasterPlanValidator.Initialize();

            if (runAsService)
            {
                ServiceBase service;
                // Modes are tested in order: Both with the web server enabled hosts both in one
                // Windows service, Both with it disabled falls through to the service-only branch,
                // and WebOnly with it disabled reaches the error branch.
                if (mode == WebServerMode.Both && IntegratedWebServerConfig.Enabled)
                    service = PrivobexService.GetWindowsService(new PrivobexService[] { BuildMasterService.Instance, BuildMasterWebServer.Instance });
                else if (mode == WebServerMode.ServiceOnly || mode == WebServerMode.Both)
                    service = BuildMasterService.Instance.GetWindowsService();
                else if (mode == WebServerMode.WebOnly && IntegratedWebServerConfig.Enabled)
                    service = BuildMasterWebServer.Instance.GetWindowsService();
                else
                {
                    Logger.Error("Nothing to do; integrated web server is disabled.");
                    return;
                }

                // Blocks until the Service Control Manager stops the service.
                ServiceBase.Run(service);
            }
            else
            {
                // Console output is added only when running interactively.
                Logger.TryAddMessenger<ConsoleMessenger>();

                Task wait;
                ConsoleCancelEventHandler hookHandler;
                if (mode == WebServerMode.Both && IntegratedWebServerConfig.Enabled)
                {
                    BuildMasterService.Instance.Start();
                    BuildMasterWebServer.Instance.Start();
                    // The wait finishes only after both tasks have completed, which normally
                    // follows the Stop calls in the Ctrl+C handler.
                    wait = Task.WhenAll(BuildMasterService.Instance.Task, BuildMasterWebServer.Instance.Task);
                    hookHandler = (s, e) =>
                    {
                        // Cancelling stops Ctrl+C from ending the process, so Stop can wind the
                        // work down and let the wait below return normally.
                        e.Cancel = true;
                        BuildMasterService.Instance.Stop();
                        BuildMasterWebServer.Instance.Stop();
                    };
                }
                else if (mode == WebServerMode.ServiceOnly || mode == WebServerMode.Both)
                {
                    BuildMasterService.Instance.Start();
                    wait = BuildMasterService.Instance.Task;
                    hookHandler = (s, e) =>
                    {
                        e.Cancel = true;
                        BuildMasterService.Instance.Stop();
                    };
                }
                else if (mode == WebServerMode.WebOnly && IntegratedWebServerConfig.Enabled)
                {
                    BuildMasterWebServer.Instance.Start();
                    wait = BuildMasterWebServer.Instance.Task;
                    hookHandler = (s, e) =>
                    {
                        e.Cancel = true;
                        BuildMasterWebServer.Instance.Stop();
                    };
                }
                else
                {
                    Logger.Error("Nothing to do; integrated web server is disabled.");
                    return;
                }

                // The handler is attached only after the work has started, and the finally block
                // detaches it however the wait ends, including when a task faults and GetResult
                // rethrows.
                Console.CancelKeyPress += hookHandler;
                try
                {
                    wait.GetAwaiter().GetResult();
                }
                finally
                {
                    Console.CancelKeyPress -= hookHandler;
                }
            }
        }

        [ConsoleCommand("install")]
        [Description("Installs the BuildMaster service.")]
        public static int InstallService(
            [Description("User name of the service account.")] string userName,
            [Description("Password of the service account.")] string password)
        {
            // The command line built here brings the installed service back into Run with mode
            // ServiceOnly and runAsService set, as a Windows service.
            return InstallWindowsService(BuildMasterService.GetServiceName(), BuildMasterService.GetFriendlyServiceName(), BuildMasterService.GetServiceDescription(), userName, password, "run --mode=serviceonly -s");
        }

        [ConsoleCommand("installweb")]
        [Description("Installs the BuildMaster web server service.")]
        public static int InstallWebServerService(
            [Description("User name of the service account.")] string userName,
            [Description("Password of the service account.")] string password)
        {
            // Makes sure the temporary files folder exists before the web server service is
            // registered.
            InitializeASPNET();
            return InstallWindowsService(BuildMasterWebServer.GetServiceName(), BuildMasterWebServer.GetFriendlyServiceName(), BuildMasterWebServer.GetServiceDescription(), userName, password, "run --mode=webonly -s");
        }

        [ConsoleCommand("uninstall")]
        [Description("Uninstalls the BuildMaster service.")]
        public static void UninstallService()
        {
            RemoveWindowsService(BuildMasterService.GetServiceName());
        }

        [ConsoleCommand("uninstallweb")]
        [Description("Uninstalls the BuildMaster web server service.")]
        public static void UninstallWebServerService()
        {
            RemoveWindowsService(BuildMasterWebServer.GetServiceName());
        }

        [ConsoleCommand("resetadminpassword")]
        [Description("Resets to built-in Admin account.")]
        public static void ResetAdminPassword()
        {
            // Makes the built-in sign-in path usable again: it restores the directory records,
            // switches configuration to directory 1, then makes sure the Admin user, its group and
            // an all-tasks role exist.
            Console.WriteLine("Ensuring user directories exist...");

            // Keys are the directory ids that each type must occupy in the database.
            var userDirectoryTypes = new Dictionary<int, UserDirectory>();
            userDirectoryTypes.Add(1, new BuiltInDirectory());
            userDirectoryTypes.Add(2, new LdapDirectory());
            userDirectoryTypes.Add(3, new MultiDomainActiveDirectory());

            var userDirectoriesInDatabase = DB.UserDirectories_GetDirectories().ToDictionary(i => i.UserDirectory_Id);
            foreach (var item in userDirectoryTypes)
            {
                var existing = userDirectoriesInDatabase.GetValueOrDefault(item.Key);
                // A record is rewritten when it is missing (null never matches a type) or when it
                // holds a different directory type; a record that already has the right type keeps
                // its stored settings.
                if (existing?.GetType() != item.Value.GetType())
                {
                    DB.UserDirectories_CreateOrUpdateDirectory(
                        item.Value.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                        Persistence.SerializeToPersistedObjectXml(item.Value),
                        item.Key
                    );
                }
            }

            // Id 4 is always overwritten with this fixed serialized definition, whatever it held
            // before.
            DB.UserDirectories_CreateOrUpdateDirectory(
                "Active Directory (New)",
                "<Privobex.Extensions.UserDirectories.ADUserDirectory Assembly=\"PrivobexCore\"><Properties /></Privobex.Extensions.UserDirectories.ADUserDirectory>",
                4
            );

            Console.WriteLine("Setting to UserDirectoryId to BuiltInDirectory...");
            BuildMasterConfig.Web.UserDirectoryId = 1;
            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            BuildMasterConfig.Web.IntegratedAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            DB.Users_CreateOrUpdateGroup("Administrators", null);

            Console.WriteLine("Ensuring \"Admin\" user ...");
            // Creates the user only when none exists, so an existing Admin keeps its other data
            // and only its password is reset below.
            if (DB.Users_GetUser("Admin").Users.FirstOrDefault() == null)
            {
                Console.WriteLine("No existing Admin account was found. Creating...");
                DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>", false);
            }

            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            // Generates a random 10-byte salt and runs 10,000 PBKDF2 iterations over the password
            // "Admin"; the 20-byte derived key and that salt are stored together, so each reset
            // writes a new salt and hash.
            using (var pbkdf = new Rfc2898DeriveBytes("Admin", 10, 10000))
            {
                byte[] hash = pbkdf.GetBytes(20);
                DB.Users_SetPassword("Admin", hash, pbkdf.Salt);
            }

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // Looks up the role by name without regard to case; a null id makes the next call
            // create the role instead of updating it.
            var adminTask = DB.Security_GetRoles().Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase))?.Role_Id;
            // The role is given every task id, joined with commas (for example, tasks 1, 2 and 5
            // become "1,2,5"), so tasks added since the role was last saved are included as well.
            var roleId = DB.Security_CreateOrUpdateRole(adminTask, "Administer", "Allows unrestricted access to all functionality within BuildMaster.", string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString())));

            Console.WriteLine("Assigning \"Administer\" task ...");
            // Grants the role found or created above to the Administrators group.
            DB.Security_AddPrivilege(null, 1, "Administrators", "G", roleId, null, null, null, "G");

            Console.WriteLine("Admin account reset.");
        }

        [ConsoleCommand("listreservations")]
        [Description("Displays the URL reservations in the system.")]
        public static void ListReservations()
        {
            var reservations = HttpApi.GetAllReservations();
            Console.WriteLine("All URL reservations on {0}:", Environment.MachineName);
            foreach (var r in reservations)
            {
                Console.WriteLine(r);
            }
            Console.WriteLine();
        }

        [ConsoleCommand("reserveurls")]
        [Description("Reserves one or more URLs with HTTP.SYS.")]
        public static int ReserveUrls(
            [Description("URLs to reserve.")] string urls,
            [Description("User account of the URL reservations.")] string user = null)
        {
            // A null argument is treated as empty and rejected with -1.
            var url = (urls ?? "").Trim();
            if (string.IsNullOrEmpty(url))
            {
                Console.Error.WriteLine("URL must be specified to make a reservation.");
                return -1;
            }

            var userName = (user ?? "").Trim();
            // An empty user falls back to the NETWORK SERVICE account.
            if (string.IsNullOrEmpty(userName))
                userName = @"NT AUTHORITY\NETWORK SERVICE";
            UrlReservationAccount account;
            try
            {
                // The account is parsed once before any URL is reserved, so an unknown user stops
                // the command with -2 before any reservation is made.
                account = new UrlReservationAccount(userName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to parse user name into SID: {0}", ex.Message);
                return -2;
            }

            bool error = false;
            foreach (var refUrl in url.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var reservation = new UrlReservation(refUrl, new[] { account });
                    HttpApi.ReserveUrl(reservation);
                    Console.WriteLine("Reserved {0}", reservation);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error reserving URL: {0}", ex.Message);
                    error = true;
                }
            }

            Console.WriteLine();

            // Returns -2 if any single URL failed, even when others succeeded.
            return error ? -2 : 0;
        }

        [ConsoleCommand("deletereservations")]
        [Description("Deletes one or more URL reservation.")]
        public static int DeleteReservations([Description("URL reservations to delete.")] string urls)
        {
            var url = (urls ?? "").Trim();
            if (string.IsNullOrEmpty(url))
            {
                Console.Error.WriteLine("URL to delete must be specified.");
                return -1;
            }

            bool error = false;
            // Uses the same semicolon splitting and carry-on-after-error handling as ReserveUrls.
            foreach (var refUrl in url.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    HttpApi.DeleteReservation(refUrl);
                    Console.WriteLine("Deleted {0}", refUrl);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error deleting reservation: {0}", ex.Message);
                    error = true;
                }
            }

            Console.WriteLine();

            return error ? -2 : 0;
        }

        public static int Main(string[] args)
        {
            // Name and version are set before logging, configuration or any command runs.
            PrivobexLib.ApplicationName = "BuildMaster";
            PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version;
            
            Logger.TryAddMessenger<ConsoleMessenger>();
            SharedConfig.Initialize();
            // The rewritten arguments go to ConsoleApplication.Run, and the value it returns
            // becomes the process exit code.
            return ConsoleApplication.Run(typeof(Program), FixLegacyArguments(args));
        }

        private static string[] FixLegacyArguments(string[] args)
        {
            // Matches "/name=value" where the name is letters only; the groups are named "1" and
            // "2" so that they still capture under ExplicitCapture.
            var argumentRegex = new System.Text.RegularExpressions.Regex("^/(?<1>[a-zA-Z]+)=(?<2>.*)$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);
            WebServerMode? mode = null;
            var fixedArgs = new List<string>(args.Length + 1);
            var changed = false;

            foreach (var arg in args)
            {
                // "/s" is added as "-s" each time it appears, but "/sws" does not add a second
                // "-s" if one is already there.
                if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase))
                {
                    fixedArgs.Add("-s");
                    changed = true;
                    // When both legacy flags appear, the later one decides the mode; "/s /sws"
                    // gives WebOnly with a single "-s".
                    mode = WebServerMode.ServiceOnly;
                }
                else if (string.Equals(arg, "/sws", StringComparison.OrdinalIgnoreCase))
                {
                    if (!fixedArgs.Contains("-s"))
                        fixedArgs.Add("-s");
                    changed = true;
                    mode = WebServerMode.WebOnly;
                }
                else
                {
                    var m = argumentRegex.Match(arg);
                    if (m.Success)
                    {
                        fixedArgs.Add("--" + m.Groups[1].Value + "=" + m.Groups[2].Value);
                        changed = true;
                    }
                    else
                    {
                        fixedArgs.Add(arg);
                    }
                }
            }

            // The command and mode are placed at the front only when a legacy service flag was
            // seen and no "run" argument is present.
            if (mode != null && !fixedArgs.Contains("run", StringComparer.OrdinalIgnoreCase))
            {
                fixedArgs.Insert(0, "run");
                fixedArgs.Insert(1, "--mode=" + mode.ToString().ToLowerInvariant());
                changed = true;
            }

            // The original array is returned unchanged when no argument needed rewriting.
            return changed ? fixedArgs.ToArray() : args;
        }

        private static int InstallWindowsService(string serviceName, string friendlyName, string serviceDescription, string user, string password, string args)
        {
            Console.WriteLine("Installing {0} service... ", serviceName);
            try
            {
                // The executable path is quoted so that paths containing spaces still form one
                // argument ahead of the command arguments.
                using (var s = WindowsService.CreateService(serviceName, friendlyName, $"\"{Assembly.GetExecutingAssembly().Location}\" {args}", user, password))
                {
                    s.Description = serviceDescription;
                    // The service is set to delayed automatic start and to restart 30 seconds
                    // after a failure.
                    s.DelayedStart = true;
                    s.FailureActions = new ServiceFailureActions(null, new[] { new ServiceControllerAction(ServiceControllerActionType.Restart, TimeSpan.FromSeconds(30)) });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to install service: {0}", ex.Message);
                // Every install failure is reported here and returns -1.
                return -1;
            }

            Console.WriteLine("Service installed.");
            return 0;
        }

        private static void RemoveWindowsService(string serviceName)
        {
            try
            {
                // The service is stopped first if it is running, waiting up to 30 seconds; an
                // error here is only reported, and removal is still attempted.
                using (var s = new ServiceController(serviceName))
                {
                    if (s.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine("Stopping {0} service...", serviceName);
                        s.Stop();
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Console.WriteLine("Service stopped.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error stopping service: {0}", ex.Message);
            }

            Console.WriteLine("Removing {0} service... ", serviceName);

            try
            {
                using (var service = WindowsService.GetService(serviceName))
                    service.Delete();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to remove service: {0}", ex.Message);
            }

            Console.WriteLine("Service removed.");
        }

        private static void InitializeASPNET()
        {
            // The folder sits under the runtime directory of the running framework.
            var path = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "Temporary ASP.NET Files");
            try
            {
                // Any failure to create the folder is ignored, so the install goes on either way.
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
        }
    }
}
