/*
 * Modal form that creates a calendar or edits an existing one: its name, its visibility code ("P"
 * personal, "T" team, "G" global) and its owning principal. Edit mode applies when CalendarId
 * resolves to a calendar; otherwise the optional Type preselects the visibility. The local
 * ValidateRights runs up to three times: against the stored calendar, against the preselected
 * visibility with the current user, and on save against the submitted values. Each failure appends
 * an error box with a close button and stops building or saving. Users without the
 * Calendars_Manage task are limited to personal calendars under their own name, and anonymous
 * users are refused.
 */
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars
{
    [PageTitle("Create Calendar")]
    [ModalPage]
    [CanonicalUrl("/calendars/edit")]
    internal sealed class EditCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int? calendarId = null, CalendarType? type = null)
        {
            return HttpArgumentProvider.BuildUrl<EditCalendarPage>(
                Arg(nameof(CalendarId), calendarId),
                Arg(nameof(Type), type)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? CalendarId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public CalendarType? Type { get; set; }

        protected override void CreateChildControls()
        {
            // A null result is treated as create mode below.
            var c = Calendar.Create(this.CalendarId);
            bool isAllowedToManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Calendars_Manage);

            if (c != null)
            {
                // Set before the rights check so an error page still carries an edit title.
                this.Title = "Edit Calendar";
                // Checks the stored visibility and owner, so a non-manager opening a team calendar
                // or another user's calendar gets an error here.
                if (!ValidateRights(c.Data.CalendarType_Code, c.Data.Principal_Name!))
                    return;

                this.Title = "Edit " + c.Data.Calendar_Name + " Calendar";
            }

            var txtName = new AhTextInput
            {
                Value = c?.Data.Calendar_Name,
                Required = true
            };

            var ddlCalendarType = new SelectList(
                new SelectListItem("Personal", "P"),
                new SelectListItem("Team", "T"),
                new SelectListItem("Global", "G"))
            {
                ID = "ddlCalendarType",
                SelectedValue = c?.Data.CalendarType_Code ?? Calendar.ConvertType(this.Type) ?? "P"
            };

            // The current user's name is the principal here, so a non-manager asking for a team or
            // global calendar fails before the form is built.
            if (!ValidateRights(ddlCalendarType.SelectedValue, WebUserContext.UserInfo.Name))
                return;

            var txtUser = new PrincipalPicker
            {
                SelectedPrincipal = c?.Data.Principal_Name ?? WebUserContext.UserInfo.Name,
                PrincipalTypeFilter = PrincipalPickerFilter.User
            };

            var txtGroup = new PrincipalPicker
            {
                SelectedPrincipal = c?.Data.Principal_Name,
                PrincipalTypeFilter = PrincipalPickerFilter.Group
            };

            var btnSave = new PostBackButtonLink(
                "Save Calendar",
                () =>
                {
                    var visibility = ddlCalendarType.SelectedValue;
                    // The principal follows the visibility: the chosen user for "P" (falling back
                    // to the current user when empty), the chosen group for "T", and null
                    // otherwise.
                    var principal = visibility == "P"
                        ? AH.CoalesceString(txtUser.SelectedPrincipal, WebUserContext.UserInfo.Name)
                        : (visibility == "T" ? txtGroup.SelectedPrincipal : null);

                    // The posted values may differ from what was checked while building the form,
                    // so they are checked again before anything is stored.
                    if (!ValidateRights(visibility, principal))
                        return;

                    // CalendarId is null in create mode and holds the edited calendar's id
                    // otherwise.
                    DB.Calendars_CreateOrUpdateCalendar(
                        txtName.Value,
                        visibility,
                        principal,
                        this.CalendarId
                    );

                    this.CloseModalWindow();
                }
            );

            MainContent.Add(
                new SlimFormField("Name:", txtName),
                new Div(
                    new SlimFormField("Visibility:", ddlCalendarType),
                    new SlimFormField("User:", txtUser)
                    {
                        ID = "user-container"
                    },
                    new SlimFormField("Team:", txtGroup)
                    {
                        ID = "team-container"
                    },
                    new RenderJQueryDocReadyDelegator(w => w.Write(
                        @"
$('#ddlCalendarType').change(function(){
    $('#user-container,#team-container').hide();    
    var val = $(this).val();
    if (val == 'P')
        $('#user-container').show();
    else if (val == 'T')
        $('#team-container').show();
}).change();
"))
                )
                {
                    // Non-managers do not see the visibility, user or team fields at all.
                    Visible = isAllowedToManage
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );

            // Checks, in order: a non-personal visibility without the manage task, a principal
            // other than the current user without the manage task, and then anonymous access,
            // which applies to managers as well.
            bool ValidateRights(string type, string principal)
            {
                if (!isAllowedToManage && type != "P")
                {
                    this.MainContent.Add(
                        InfoBox.Error("You are not permitted to edit global or team calendars."),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );

                    return false;
                }

                // A non-manager saving a personal calendar under another user's name fails here
                // even though the visibility is "P".
                if (!isAllowedToManage && principal != WebUserContext.UserInfo.Name)
                {
                    this.MainContent.Add(
                        InfoBox.Error("You are not permitted to edit this calendar."),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );

                    return false;
                }

                if (WebUserContext.IsAnonymous)
                {
                    this.MainContent.Add(
                        InfoBox.Error("You must log in to edit calendars."),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Empty; rights are checked through ValidateRights in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
