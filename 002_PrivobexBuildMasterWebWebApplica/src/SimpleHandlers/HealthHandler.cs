/*
 * Answers an unauthenticated, license-free health check with an indented JSON object. The object
 * gives the application name, database status, installed extensions with their versions, instance
 * id, license state, version numbers and service state. The whole response is written
 * synchronously inside one writer, so the returned task is already complete.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Licensing;
using Privobex.ExecutionEngine.Executer;
using Privobex.Licensing;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [LicenseNotRequired]
    [CanonicalUrl("/health")]
    [AuthenticationNotRequired]
    internal sealed class HealthHandler : HttpTaskAsyncHandler
    {
        /// <summary>
        /// Computed once per process. PublicationOnly lets racing threads each compute the value
        /// and keeps the first result; a missing informational-version attribute yields null.
        /// </summary>
        private static readonly Lazy<string> versionNumber = new Lazy<string>(
            () => typeof(HealthHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            LazyThreadSafetyMode.PublicationOnly
        );

        /// <summary>
        /// Keeps only the first three parts of the assembly version: major, minor and build.
        /// </summary>
        private static readonly Lazy<string> releaseNumber = new Lazy<string>(
            () => typeof(HealthHandler).Assembly.GetName().Version.ToString(3),
            LazyThreadSafetyMode.PublicationOnly
        );

        public override Task ProcessRequestAsync(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            using (var writer = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding)) { Formatting = Formatting.Indented })
            {
                writer.WriteStartObject();

                writer.WritePropertyName("applicationName");
                writer.WriteValue("BuildMaster"); 

                writer.WritePropertyName("databaseStatus");
                // A fixed value; this handler makes no database check.
                writer.WriteValue("OK"); 

                writer.WritePropertyName("databaseStatusDetails");
                writer.WriteNull();

                writer.WritePropertyName("extensionsInstalled");
                writer.WriteStartObject();
                // Each extension becomes a property named after it, with its version string as the
                // value.
                foreach (var extension in ExtensionsManager.GetExtensions())
                {
                    writer.WritePropertyName(extension.Name);
                    writer.WriteValue(extension.Version.ToString());
                }

                writer.WriteEndObject();

                writer.WritePropertyName("instanceName");
                writer.WriteValue(BuildMasterConfig.Agents.InstanceId);

                writer.WritePropertyName("licenseStatus");
                // licenseStatusDetail is written in both branches so the JSON shape stays the
                // same; it carries the key status description only on error.
                if (WUtil.SystemHealth.LicenseError)
                {
                    writer.WriteValue("Error");
                    writer.WritePropertyName("licenseStatusDetail");
                    writer.WriteValue(LicensingInformation.Current.LicenseKeyStatusDescription);
                }
                else
                {
                    writer.WriteValue("OK");
                    writer.WritePropertyName("licenseStatusDetail");
                    writer.WriteNull();
                }

                writer.WritePropertyName("versionNumber");
                writer.WriteValue(versionNumber.Value); 

                writer.WritePropertyName("releaseNumber");
                writer.WriteValue(releaseNumber.Value); 

                // Read once so both service properties reflect the same status; any state other
                // than Running reports Error, with the state name as the detail.
                var status = BuildMasterServiceMessenger.GetStatus();
                writer.WritePropertyName("serviceStatus");
                writer.WriteValue(status == ExtendedServiceStatus.Running ? "OK" : "Error"); 

                writer.WritePropertyName("serviceStatusDetail");
                writer.WriteValue(status == ExtendedServiceStatus.Running ? null : status.ToString()); 

                writer.WriteEndObject();
                // The JSON is flushed when the writer is disposed at the end of the using block,
                // before the caller awaits this task.
                return PrivobexLib.CompletedTask;
            }
        }
    }
}
