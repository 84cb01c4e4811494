/*
 * A grey-styled button link to an environment. Every constructor adds the grey class, and the two
 * record-based ones take the URL from the environment id and the label from its name.
 */
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public class EnvironmentButtonLink : ButtonLink
    {
        public EnvironmentButtonLink()
        {
            this.Classes.Add("grey");
        }
        public EnvironmentButtonLink(string href, string text) : base(href, text)
        {
            this.Classes.Add("grey");
        }

        public EnvironmentButtonLink(Environments_Extended environment) : base(EnvironmentPage.BuildUrl(environment.Environment_Id), environment.Environment_Name)
        {
            this.Classes.Add("grey");
        }

        public EnvironmentButtonLink(ServerRolesEnvironments_Merged environment) : base(EnvironmentPage.BuildUrl(environment.Environment_Id), environment.Environment_Name)
        {
            this.Classes.Add("grey");
        }
    }
}
