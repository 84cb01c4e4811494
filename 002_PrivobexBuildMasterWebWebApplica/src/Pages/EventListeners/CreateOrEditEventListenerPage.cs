/*
 * Modal form that either creates an event listener of a type named in the query string or edits a
 * stored one by id. Create mode instantiates the type after checking that it derives from
 * EventListenerBase. Edit mode deserializes the stored XML configuration and prefills the active
 * flag, the email addresses and the filters. A type-specific editor is bound to the listener. On
 * save, a fresh instance of the same type is filled from the editor and the email box. It is then
 * persisted with the filters converted to ids or names, and EventListenerId is passed through,
 * which is null in create mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    [PageTitle("Event Listeners")]
    [CanonicalUrl("/event/listeners/edit")]
    [ModalPage(Width = 800, Height = 600)]
    internal sealed class CreateOrEditEventListenerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Used only when EventListenerType is absent; it selects the stored listener to edit.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EventListenerId { get; set; }
        /// <summary>
        /// When present, this selects create mode; it takes precedence over EventListenerId, for
        /// the title as well.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type EventListenerType { get; set; }

        public static string BuildUrl(int eventListenerId) => HttpArgumentProvider.BuildUrl<CreateOrEditEventListenerPage>(Arg(nameof(EventListenerId), eventListenerId));
        public static string BuildUrl(Type eventListenerType) => HttpArgumentProvider.BuildUrl<CreateOrEditEventListenerPage>(Arg(nameof(EventListenerType), eventListenerType));

        protected override void CreateChildControls()
        {
            EventListenerBase listener;

            this.Title = this.EventListenerType != null ? "Create Event Listener" : "Edit Event Listener";

            var chkActive = new AhCheckboxInput { LabelText = "Event listener is active" };
            // Read-only by default, with the current user's address as placeholder; it is unlocked
            // below for users who can perform ManageAll.
            var txtEmailAddresses = new AhTextArea
            {
                Placeholder = WebUserContext.UserInfo.EmailAddress,
                ReadOnly = true //this is only changeable by admins
            };
            var txtApplications = new TagTextBox
            {
                Placeholder = "all applications",
                Tags = ApplicationCache.GetApplications()
                    .Select(a => a.Application_Name),
                AllowTagCreation = false
            };
            // Fetched once and reused both to map group ids to names when loading and to map names
            // back to ids when saving.
            var groups = DB.ApplicationGroups_GetApplicationGroups();
            var txtApplicationGroups = new TagTextBox
            {
                Placeholder = "all application groups",
                Tags = groups
                    .Select(a => a.ApplicationGroup_Name),
                AllowTagCreation = false
            };
            // No tag list is supplied, so stage names are entered as free text.
            var txtStages = new TagTextBox
            {
                Placeholder = "all stages",
                AllowTagCreation = true
            };

            if (this.EventListenerType != null)
            {
                // The type comes from the URL, so anything not deriving from EventListenerBase is
                // rejected before Activator instantiates it.
                if (!typeof(EventListenerBase).IsAssignableFrom(this.EventListenerType))
                    throw new SecurityException("Invalid event listener type.");

                listener = (EventListenerBase)Activator.CreateInstance(this.EventListenerType);
            }
            else
            {
                var data = DB.EventListeners_GetEventListener(this.EventListenerId);
                // First() throws if the query returned no listener for the id.
                var el = data.EventListeners.First();

                listener = Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(el.EventListener_Configuration, true);
                chkActive.Checked = el.Active_Indicator;

                if (listener is EmailEventListenerBase email)
                {
                    // Stored addresses are shown one per line, trimmed, with blanks dropped; a
                    // null list gives an empty box.
                    txtEmailAddresses.Value = string.Join(
                        Environment.NewLine,
                        email.EmailAddresses?.Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)) ?? Enumerable.Empty<string>()
                    );
                }

                txtApplications.SelectedTags.AddRange(data.EventListenerApplications.Select(a => ApplicationCache.GetApplication(a.Application_Id).Application_Name));
                // Each stored group id is resolved against the list loaded above; First() throws
                // if the group is no longer in that list.
                txtApplicationGroups.SelectedTags.AddRange(data.EventListenerApplicationGroups.Select(g => groups.First(g2 => g2.ApplicationGroup_Id == g.ApplicationGroup_Id).ApplicationGroup_Name));
                txtStages.SelectedTags.AddRange(data.EventListenerStages.Select(s => s.PipelineStage_Name));
            }

            if (WebUserContext.CanPerformTask(SecurityTasks.ManageAll))
            {
                txtEmailAddresses.Rows = 3;
                txtEmailAddresses.ReadOnly = false;
            }

            var editor = EventListenerEditor.GetEditor(listener.GetType());
            editor.BindToInstance(listener);

            // The check runs unless the type's attribute explicitly sets
            // RequiresManageAllPrivileges to false. A missing attribute yields null, which is not
            // false, so ManageAll is required.
            if (listener.GetType().GetCustomAttribute<EventListenerPropertiesAttribute>()?.RequiresManageAllPrivileges != false)
                WebUserContext.ValidatePrivileges(SecurityTasks.ManageAll);

            this.MainContent.Add(
                new P(listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description),
                new SlimFormField("Applications filter:", txtApplications),
                new SlimFormField("Application groups filter:", txtApplicationGroups),
                new SlimFormField("Pipeline stages filter:", txtStages),
                new SlimFormField("Email addresses:", txtEmailAddresses) { HelpText = "Enter one email per line.", Visible = listener is EmailEventListenerBase },
                editor.EditorControl,
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save Event Listener", () =>
                    {
                        // A new instance is used instead of the loaded one, so anything the editor
                        // does not write starts at the type's defaults.
                        var newEl = (EventListenerBase)Activator.CreateInstance(listener.GetType());
                        editor.WriteToInstance(newEl);

                        if (newEl is EmailEventListenerBase newEel)
                        {
                            // Splits at "\n" optionally followed by "\r", then trims each piece.
                            // So "a@x\r\nb@x" becomes "a@x\r" and "b@x", and the trim reduces the
                            // first to "a@x"; blank lines are dropped.
                            newEel.EmailAddresses = Regex.Split(txtEmailAddresses.Value, "\\n\\r?")
                                .Select(s => s.Trim())
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .ToArray();
                        }

                        // Event types, application ids and group ids are comma-joined. Stage names
                        // are joined by "|||", and that delimiter is passed alongside them.
                        DB.EventListeners_CreateOrUpdateEventListener(
                            listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description,
                            Persistence.SerializeToPersistedObjectXml(newEl),
                            WebUserContext.UserInfo.Name,
                            chkActive.Checked,
                            string.Join(",", newEl.GetEventTypes()),
                            string.Join(",", txtApplications.SelectedTags.Select(a => ApplicationCache.GetApplication(a).Application_Id)),
                            string.Join(",", txtApplicationGroups.SelectedTags.Select(g => groups.First(g2 => g2.ApplicationGroup_Name == g).ApplicationGroup_Id)),
                            string.Join("|||", txtStages.SelectedTags),
                            "|||",
                            this.EventListenerId
                        );
                        // The modal closes only after the save call returns; an exception from it
                        // leaves the window open.
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Only a logged-in, non-anonymous user is required here; the per-type ManageAll
        /// requirement is enforced during CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var user = WebUserContext.UserInfo;
            if (user == null || user == UserDirectory.AnonymousUser)
            {
                throw new SecurityException("You must be logged in to view this page.");
            }
        }
    }
}
