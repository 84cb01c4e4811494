/*
 * Shows a modal that renders one version of a configuration file instance as it would be deployed,
 * requiring the ViewConfigurationFiles task. The version row is loaded lazily, and its application
 * and environment ids feed both security checks. The deployer writes the file into a temporary
 * buffer within a context built from that row. The buffer is then replayed at render time as
 * HTML-encoded text inside a pre block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Extensibility;
using Privobex.IO;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage]
    [CanonicalUrl("/applications/configuration-files/view")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ViewConfigurationFiles)]
    internal sealed class ViewConfigurationFilePage : BuildMasterSimplePage, Web.Security.ISecuredByApplicationShim, Web.Security.ISecuredByEnvironment
    {
        private readonly Lazy<ConfigurationFileVersions_Extended> configVersion;

        public ViewConfigurationFilePage()
        {
            // A null Version is passed through to the lookup; First() throws when it returns no
            // row.
            this.configVersion = new Lazy<ConfigurationFileVersions_Extended>(() => DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.InstanceName, this.Version).First());
        }

        int? Web.Security.ISecuredByApplicationShim.ApplicationId => this.configVersion.Value.Application_Id;
        int? Web.Security.ISecuredByEnvironment.EnvironmentId => this.configVersion.Value.Environment_Id;

        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public string InstanceName { get; set; }
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? Version { get; set; }

        public static string BuildUrl(int configurationFileId, string instanceName, int? version = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ViewConfigurationFilePage>(
                Arg(nameof(ViewConfigurationFilePage.ConfigurationFileId), configurationFileId),
                Arg(nameof(ViewConfigurationFilePage.InstanceName), instanceName),
                Arg(nameof(ViewConfigurationFilePage.Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            var configVersion = this.configVersion.Value;

            // Gives a title such as "web.config v3 (Production)", taken from the resolved row
            // rather than the query string.
            this.Title = $"{configVersion.FilePath_Text} v{configVersion.Version_Number} ({configVersion.Instance_Name})";

            var dep = new ConfigurationFileDeployer(
                new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = this.ConfigurationFileId,
                    InstanceName = configVersion.Instance_Name,
                    VersionNumber = configVersion.Version_Number
                }
            );

            // The deployment context carries the version's application group, application,
            // deployable and environment; it is used both for writing and for variable evaluation.
            var context = new SimpleBuildMasterContext(
                configVersion.ApplicationGroup_Id,
                configVersion.Application_Id,
                configVersion.Deployable_Id,
                environmentId: configVersion.Environment_Id
            );

            var buffer = new TemporaryStream();
            var writer = new StreamWriter(buffer, Encoding.UTF8);
            // Blocks on the asynchronous write because CreateChildControls is synchronous.
            dep.WriteAsync(context, new BuildMasterVariableEvaluationContext(context, null), writer).GetAwaiter().GetResult();
            // Flush pushes the StreamWriter's buffered text into the stream before it is read.
            writer.Flush();

            // Rewinds the buffer so the reader, which runs later during rendering, starts at the
            // beginning.
            buffer.Position = 0;

            this.MainContent.Add(
                new RenderDelegator(w =>
                {
                    w.Write("<pre>");
                    // Disposing the StreamReader also closes the buffer, so the content can be
                    // rendered only once.
                    using (var reader = new StreamReader(buffer, Encoding.UTF8))
                    {
                        string line = reader.ReadLine();
                        bool newLine = false;
                        // A newline is written before every line except the first, so "a\nb\n"
                        // renders as "a", a newline, then "b", with no trailing blank line.
                        while (line != null)
                        {
                            if (newLine)
                                w.WriteLine();
                            else
                                newLine = true;

                            // Each line is HTML-encoded so file content cannot inject markup into
                            // the page.
                            w.Write(HttpUtility.HtmlEncode(line));

                            line = reader.ReadLine();
                        }
                    }
                    w.Write("</pre>");
                })
            );
        }
    }
}
