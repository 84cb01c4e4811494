/*
 * Action link with empty text and the SmallRedoButton class that runs the given action handler.
 */
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    public class SmallRedoActionButton : ActionHyperLink
    {
        /// <summary>
        /// Delegates to the two-argument constructor with an empty confirmation message.
        /// </summary>
        public SmallRedoActionButton(ActionHandlerDirective actionHandler) : this(actionHandler, string.Empty)
        {
        }

        public SmallRedoActionButton(ActionHandlerDirective actionHandler, string confirmationMessage)
            : base(actionHandler, string.Empty)
        {
            this.ConfirmationMessage = confirmationMessage;
            this.Classes.Add("SmallRedoButton");
        }
    }
}
