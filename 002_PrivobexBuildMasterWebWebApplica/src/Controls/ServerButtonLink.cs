/*
 * Button link styled with the "button" and "hollow" classes. It can be created empty, with an
 * explicit href and text, or pointing at a server's details page. Every constructor adds the same
 * two classes.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    public class ServerButtonLink : ButtonLink
    {
        public ServerButtonLink()
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }

        public ServerButtonLink(string href, string text) : base(href, text)
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }

        /// <summary>
        /// The URL is built from Server_Id and the link text is Server_Name.
        /// </summary>
        public ServerButtonLink(Privobex.BuildMaster.Data.Tables.Servers server) : base(ServerDetailsPage.BuildUrl(server.Server_Id), server.Server_Name)
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }
    }
}
