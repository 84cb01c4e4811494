/*
 * A button link that opens a user-group editor in a modal; every constructor adds the "purple" and
 * "default-hovered" classes. The group-name form uses the name both to build the editor URL and as
 * the link text.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Displays a button link that opens the editor of a user group in a modal.
    /// </summary>
    public class UserGroupButtonLink : OpenModalButtonLink
    {
        public UserGroupButtonLink()
        {
            this.AddClasses();
        }
        public UserGroupButtonLink(string href, string text)
            : base(href, text)
        {
            this.AddClasses();
        }
        public UserGroupButtonLink(string groupName)
            : base(CreateOrEditGroupPage.BuildUrl(groupName), groupName)
        {
            this.AddClasses();
        }

        private void AddClasses()
        {
            this.Classes.Add("purple");
            this.Classes.Add("default-hovered");
        }
    }
}
