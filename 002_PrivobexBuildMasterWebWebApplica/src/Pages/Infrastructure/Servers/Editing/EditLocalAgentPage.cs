/*
 * An edit page for the server BuildMaster itself runs on. It needs no agent settings, so its hook
 * only sets the name and returns a factory for an empty LocalAgent.
 */
using System;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    [ModalPage]
    [CanonicalUrl("/servers/edit/local")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageServerAdmin)]
    internal sealed class EditLocalAgentPage : EditAgentPageBase<LocalAgent>
    {
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditLocalAgentPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateEditAgentControls(LocalAgent agent, Privobex.BuildMaster.Data.Tables.Servers server, out Func<LocalAgent> createAgent)
        {
            // Overrides the base's name value and falls back to "localhost" for a new server,
            // matching the info text.
            this.txtServerName.Value = server?.Server_Name ?? "localhost";
            // LocalAgent has no configurable fields, so nothing from the form is read when it is
            // built.
            createAgent = () => new LocalAgent();
        }

        protected override System.Threading.Tasks.Task InitializeAsync()
        {
            // The info box is added before base initialization runs.
            this.MainContent.Add(
                InfoBox.Info("This is the server that BuildMaster is currently running on. It should be named \"localhost\".")
            );

            return base.InitializeAsync();
        }
    }
}
