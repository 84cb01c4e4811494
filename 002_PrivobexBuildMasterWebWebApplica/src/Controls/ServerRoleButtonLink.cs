/*
 * Button link styled with the "orange" and "default-hovered" classes. It can be created empty,
 * with an explicit href and text, or pointing at a server role's details page. Every constructor
 * adds the same two classes.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    public class ServerRoleButtonLink : ButtonLink
    {
        public ServerRoleButtonLink()
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }
        public ServerRoleButtonLink(string href, string text) : base(href, text)
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }
        
        /// <summary>
        /// The URL is built from ServerRole_Id and the link text is ServerRole_Name.
        /// </summary>
        public ServerRoleButtonLink(Privobex.BuildMaster.Data.Tables.ServerRoles_Extended serverRole) : base(ServerRoleDetailsPage.BuildUrl(serverRole.ServerRole_Id), serverRole.ServerRole_Name)
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }
    }
}
