/*
 * Presents a modal form that edits the post-deployment event listener at EventIndex on a stage of
 * the working pipeline; there is no create mode. It looks up the listener and binds an editor
 * chosen by the listener's runtime type. For email-based listeners it also shows an email-address
 * text area. On save it builds a fresh instance of the same type, writes the editor fields and any
 * addresses into it, and replaces the list entry at EventIndex. The working pipeline is then saved
 * and the modal closes.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/stage-step/event/listeners/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditPipelines)]
    internal sealed class EditPrePostEventListenerPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string Stage { get; set; }
        [QueryStringArgument]
        public int EventIndex { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int eventIndex)
        {
            return HttpArgumentProvider.BuildUrl<EditPrePostEventListenerPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(EventIndex), eventIndex)
            );
        }

        protected override void CreateChildControls()
        {
            var chkIsActive = new AhCheckboxInput
            {
                LabelText = "Event listener is active"
            };

            // The area starts read-only, with the current user's address as its placeholder; it is
            // made editable further down.
            var txtEmailAddresses = new AhTextArea
            {
                Placeholder = WebUserContext.UserInfo.EmailAddress,
                ReadOnly = true
            };

            this.Title = "Edit Post Event Listener Steps";

            var stage = this.WorkingPipeline.Stages.TryGetStage(this.Stage);
            // EventIndex is a non-nullable int, so this call always indexes into the stage's
            // listener list.
            var listener = GetEventListener(stage, this.EventIndex);

            if (listener is EmailEventListenerBase el)
            {
                // Addresses are shown one per line, and null addresses show as empty text.
                txtEmailAddresses.Value = string.Join(Environment.NewLine, el.EmailAddresses ?? new string[0]);
            }

            // The area becomes editable with three rows only for users permitted the ViewPipelines
            // task; otherwise it stays read-only.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewPipelines))
            {
                txtEmailAddresses.Rows = 3;
                txtEmailAddresses.ReadOnly = false;
            }

            // Choosing the editor by runtime type makes its fields match the concrete listener
            // subclass.
            var editor = EventListenerEditor.GetEditor(listener.GetType());
            editor.BindToInstance(listener);

            // The heading paragraph comes from the DescriptionAttribute on the listener's type.
            this.MainContent.Add(
                new P(listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description),
                new SlimFormField("Email addresses:", txtEmailAddresses)
                {
                    HelpText = "Enter one email per line.",
                    Visible = listener is EmailEventListenerBase
                },
                editor.EditorControl,
                new ActionButtonContainer(
                    new PostBackButtonLink
                    (
                        "Save Event Listener",
                        () =>
                        {
                            // A new instance of the same type replaces the bound one instead of
                            // mutating it. Activator.CreateInstance needs a parameterless
                            // constructor here, and any property not written by the editor or the
                            // address list keeps the type's default.
                            var newListener = (EventListenerBase)Activator.CreateInstance(listener.GetType());
                            editor.WriteToInstance(newListener);

                            if (newListener is EmailEventListenerBase newEmailListener)
                            {
                                // Stripping "\r" first normalises CRLF input, and
                                // RemoveEmptyEntries drops blank lines. For example,
                                // "first\r\nsecond\r\n\r\n" becomes ["first", "second"].
                                newEmailListener.EmailAddresses = txtEmailAddresses.Value
                                    .Replace("\r", string.Empty)
                                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            }

                            // The listener is replaced in place, so its position in the stage's
                            // list is unchanged.
                            stage.PostDeploymentEventListeners[this.EventIndex] = newListener;
                            this.SaveWorkingPipelineAndClose();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns null for a null index, otherwise the stage's post-deployment listener at that
        /// position.
        /// </summary>
        private static EventListenerBase GetEventListener(PipelineStage stage, int? index = null)
        {
            if (index == null)
                return null;

            return stage.PostDeploymentEventListeners[index.Value];
        }
    }
}
