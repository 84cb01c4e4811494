/*
 * Edits the two high-availability failover timings stored in BuildMasterConfig.Service inside a
 * modal dialog. These are the heartbeat in seconds and the stale timer in minutes. Both inputs are
 * prefilled from the current settings and validated as integers. The save postback writes both
 * values back and closes the dialog; the close link leaves the settings unchanged.
 */
using System;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement
{
    [PageTitle("Configure Failover")]
    [ModalPage]
    [CanonicalUrl("/administration/cluster/configure-failover")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class ConfigureFailOver : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ConfigureFailOver>();
        }

        protected override void CreateChildControls()
        {
            var txtStaleMinutes = new AhTextInput
            {
                Value = BuildMasterConfig.Service.FailoverStaleTimer.ToString(),
                Type = ValidationType.Integer
            };

            var txtHeartbeat = new AhTextInput
            {
                Value = BuildMasterConfig.Service.FailoverHeartbeat.ToString(),
                Type = ValidationType.Integer
            };

            // The delegate reads the inputs when the postback runs, so it sees the values the user
            // submitted rather than the prefilled ones.
            var btnSave = new PostBackButtonLink("Save Configuration", delegate
            {
                // If AH.ParseInt yields null, the defaults of 5 minutes and 30 seconds, the ones
                // named in the info text, are stored. For example, a blank stale timer saves 5.
                BuildMasterConfig.Service.FailoverStaleTimer = AH.ParseInt(txtStaleMinutes.Value) ?? 5;
                BuildMasterConfig.Service.FailoverHeartbeat = AH.ParseInt(txtHeartbeat.Value) ?? 30;

                this.CloseModalWindow();
            });

            MainContent.Add(
                new InfoBox(InfoBoxType.Info, "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ","will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."),
                new SlimFormField("Heartbeat (seconds):", txtHeartbeat),
                new SlimFormField("Stale timer (minutes):", txtStaleMinutes),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
