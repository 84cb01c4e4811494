/*
 * An anchor to a page on the vendor's documentation site that opens in a new tab. The URL is a
 * fixed base, then the relative path, then campaign-tracking query parameters. Each static factory
 * pairs a documentation topic with its relative path and a default link text that callers may
 * replace.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class PrivobexDocsLink : A
    {
        /// <summary>
        /// The path is inserted as is, without escaping, so it must be a slash-separated path with
        /// no query string of its own, because the tracking parameters begin with "?".
        /// </summary>
        public PrivobexDocsLink(string relativeDocsPath, string text) : base($"https://docs.vendor.example/docs/{relativeDocsPath}?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", text)
        {
            this.Target = "_blank";
        }

        /// <summary>
        /// Passing text changes only the label and keeps the factory's path.
        /// </summary>
        public static PrivobexDocsLink BackingUpRestoringApplications(string text = "Backing Up & Restoring Applications Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/applications/backup-restore", text);
        }

        public static PrivobexDocsLink Rafts(string text = "Rafts Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/rafts", text);
        }

        /// <summary>
        /// Artifacts and ContainerAndPackageSources both point under the packaging section of the
        /// continuous-integration docs.
        /// </summary>
        public static PrivobexDocsLink Artifacts(string text = "BuildMaster-hosted Artifacts Documentation")
        {
            return new PrivobexDocsLink("buildmaster/ci-cd/continuous-integration/packaging/artifacts", text);
        }

        public static PrivobexDocsLink BackupRestore(string text = "Backing Up BuildMaster Documentation")
        {
            return new PrivobexDocsLink("buildmaster/installation-and-maintenance/backing-up", text);
        }

        public static PrivobexDocsLink InfrastructureSync(string text = "Infrastructure Synchronization Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/agents-and-infrastructure/sync", text);
        }

        public static PrivobexDocsLink BuildMasterApiEndpoints(string text = "BuildMaster API Endpoints & Methods Documentation")
        {
            return new PrivobexDocsLink("buildmaster/reference/api/native", text);
        }

        public static PrivobexDocsLink ApplicationTemplates(string text = "Application Templates Documentation")
        {
            return new PrivobexDocsLink("buildmaster/applications/concepts/templates", text);
        }

        public static PrivobexDocsLink Deployables(string text = "Deployables Documentation")
        {
            return new PrivobexDocsLink("buildmaster/applications/concepts/deployables", text);
        }

        public static PrivobexDocsLink ContainerAndPackageSources(string text = "Container & Package Sources Documentation")
        {
            return new PrivobexDocsLink("buildmaster/ci-cd/continuous-integration/packaging/package-and-container-sources", text);
        }

        public static PrivobexDocsLink SetupTemplates(string text = "Setup Templates Documentation")
        {
            return new PrivobexDocsLink("buildmaster/applications/concepts/setup-templates", text);
        }

        public static PrivobexDocsLink ReleaseTemplates(string text = "Release Templates Documentation")
        {
            return new PrivobexDocsLink("buildmaster/releases/templates", text);
        }

        /// <summary>
        /// Uses the same path and default text as SecureCredentials, so either factory gives the
        /// same link.
        /// </summary>
        public static PrivobexDocsLink SecureResources(string text = "Resource Credential Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/resource-credentials", text);
        }

        public static PrivobexDocsLink SecureCredentials(string text = "Resource Credential Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/resource-credentials", text);
        }

        public static PrivobexDocsLink Environments(string text = "Environments Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/agents-and-infrastructure/environments", text);
        }

        public static PrivobexDocsLink ExtendingBuildMaster(string text = "Extending BuildMaster")
        {
            return new PrivobexDocsLink("buildmaster/reference/extensions", text);
        }

        public static PrivobexDocsLink HighAvailability(string text = "High Availability")
        {
            // Unlike the other factories, this path is under installation rather than
            // installation-and-maintenance.
            return new PrivobexDocsLink("buildmaster/installation/load-balancing-and-automatic-failover", text);
        }

        public static PrivobexDocsLink Agents(string text = "Agents Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/agents-and-infrastructure/agents", text);
        }
        
        /// <summary>
        /// Points to the same page as Agents and differs only in its default text.
        /// </summary>
        public static PrivobexDocsLink PrivobexAgent(string text = "Privobex Agent Documentation")
        {
            return new PrivobexDocsLink("buildmaster/administration/agents-and-infrastructure/agents", text);
        }
    }
}
