/*
 * Action link with empty text and the "icon" and "delete" classes that runs the given action
 * handler. One constructor also sets a confirmation message.
 */
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    public class SmallDeleteActionButton : ActionHyperLink
    {
        public SmallDeleteActionButton(ActionHandlerDirective actionHandler)
            : base(actionHandler, "")
        {
            this.Classes.Add("icon");
            this.Classes.Add("delete");
        }

        /// <summary>
        /// Same as the one-argument form, but also stores the message in ConfirmationMessage.
        /// </summary>
        public SmallDeleteActionButton(ActionHandlerDirective actionHandler, string confirmationMessage)
            : base(actionHandler, "")
        {
            this.ConfirmationMessage = confirmationMessage;
            this.Classes.Add("icon");
            this.Classes.Add("delete");
        }
    }
}
