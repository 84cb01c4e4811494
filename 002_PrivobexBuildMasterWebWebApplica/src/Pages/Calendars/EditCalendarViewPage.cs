/*
 * Modal form that creates or edits one view of a calendar: its name, a scope of application,
 * pipeline, stage and environment, its colours, and which kinds of items it shows.
 * CreateChildControls loads the calendar, ends with 404 or 403 like the delete page, and takes the
 * view at ViewIndex when one is given. Every field is seeded from that view. When the save button
 * posts back, the lambda creates a View if there was none, copies the fields into it, serializes
 * it to persisted-object XML and stores it under the calendar id with the view's Id. The nested
 * ViewItemsPicker maps the ViewItemType flags to checkboxes.
 */
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars
{
    [PageTitle("Create Calendar View")]
    [ModalPage(Width = 800, Height = 600)]
    [CanonicalUrl("/calendars/views/edit")]
    internal sealed class EditCalendarViewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int calendarId, int? viewIndex = null)
        {
            return HttpArgumentProvider.BuildUrl<EditCalendarViewPage>(
                Arg(nameof(CalendarId), calendarId),
                Arg(nameof(ViewIndex), viewIndex));
        }


        [QueryStringArgument]
        public int CalendarId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ViewIndex { get; set; }

        protected override void CreateChildControls()
        {
            var calendar = Calendar.Create(this.CalendarId);

            if (calendar == null)
                throw new HttpException(404, "Calendar not found.");

            if (!calendar.IsManangeableByUser(Privobex.Security.UserContext.Current))
                throw new HttpException(403, "You are not permitted to manage this calendar.");

            // A null ViewIndex means create mode, and view stays null until the save lambda runs.
            var view = this.ViewIndex == null ? null : calendar.Views[this.ViewIndex.Value];

            var txtName = new AhTextInput
            {
                Required = true,
                Value = view?.Name
            };

            var ddlApplication = new ApplicationPicker
            {
                SelectedApplicationId = view?.Scope.ApplicationId
            };

            // Inserted at position 0 after the picker has its items, so "all applications" with an
            // empty value is listed first.
            ddlApplication.Items.Insert(0, new SelectListItem("all applications", ""));

            var txtPipeline = new AhTextInput
            {
                Value = view?.Scope.PipelineName,
                Placeholder = "all pipelines"
            };

            var txtPipelineStage = new AhTextInput
            {
                Value = view?.Scope.PipelineStageName,
                Placeholder = "all pipeline stages"
            };

            // Each environment is marked selected when its id equals the view's EnvironmentId, so
            // nothing is preselected for a new view.
            var ddlEnvs = new SelectList(
                DB.Environments_GetEnvironments().Select(
                    e => new SelectListItem(
                        e.Environment_Name!,
                        e.Environment_Id.ToString(),
                        view?.Scope.EnvironmentId == e.Environment_Id
                    )
                )
            );

            // "all environments" carries an empty value, which is what ParseInt receives on save
            // when no environment is chosen.
            ddlEnvs.Items.Insert(0, new SelectListItem("all environments", ""));

            var txtBackgroundColor = new ColorPicker
            {
                Value = view?.BackgroundColor,
                IsIdRequired = true
            };

            var txtForegroundColor = new ColorPicker
            {
                Value = view?.ForegroundColor,
                Placeholder = "Automatic",
                IsIdRequired = true
            };

            var ctlViewItems = new ViewItemsPicker(view?.ItemType);

            var btnSave = new PostBackButtonLink(
                "Save View",
                () =>
                {
                    // Creates a View only in create mode; an existing view is changed in place and
                    // keeps its Id.
                    view ??= new View();
                    view.Name = txtName.Value;

                    // NullIf stores a blank input as null rather than an empty string, which also
                    // applies to the foreground colour, pipeline and stage.
                    view.BackgroundColor = AH.NullIf(txtBackgroundColor.Value, string.Empty);
                    view.ForegroundColor = AH.NullIf(txtForegroundColor.Value, string.Empty);
                    view.Scope.ApplicationId = ddlApplication.SelectedApplicationId;
                    view.Scope.PipelineName = AH.NullIf(txtPipeline.Value, string.Empty);
                    view.Scope.PipelineStageName = AH.NullIf(txtPipelineStage.Value, string.Empty);
                    view.Scope.EnvironmentId = AH.ParseInt(ddlEnvs.SelectedValue);
                    // The picker's getter combines every checked box into one flags value.
                    view.ItemType = ctlViewItems.Value;

                    // The whole view is persisted as XML along with the calendar id and the view's
                    // Id.
                    DB.CalendarViews_CreateOrUpdateCalendarView(
                        this.CalendarId,
                        Persistence.SerializeToPersistedObjectXml(view),
                        view.Id
                    );

                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Application:", ddlApplication),
                new SlimFormField("Pipeline:", txtPipeline),
                new SlimFormField("Pipeline stage:", txtPipelineStage),
                new SlimFormField("Environments:", ddlEnvs),
                new SlimFormField("Background color:", txtBackgroundColor),
                new SlimFormField("Foreground color:", txtForegroundColor),
                new SlimFormField("Items in view:", ctlViewItems),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        private sealed class ViewItemsPicker : SimplePageControl
        {
            /// <summary>
            /// One checkbox for each view item flag, keyed by that flag.
            /// </summary>
            private readonly Dictionary<ViewItemType, AhCheckboxInput> items = new()
            {
                [ViewItemType.PastDeployments] = new AhCheckboxInput { LabelText = "Past deployments" },
                [ViewItemType.FutureDeployments] = new AhCheckboxInput { LabelText = "Scheduled deployments" },
                [ViewItemType.GateWindows] = new AhCheckboxInput { LabelText = "Gate deployment windows" },
                [ViewItemType.ReleaseTarget] = new AhCheckboxInput { LabelText = "Release target dates" }
            };

            public ViewItemType Value
            {
                get
                {
                    // Starts from None and ORs in the key of each checked box; for example,
                    // ticking past deployments and gate windows gives PastDeployments |
                    // GateWindows.
                    return this.items.Aggregate(ViewItemType.None, (a, p) => p.Value.Checked ? a | p.Key : a);
                }
                set
                {
                    foreach (var i in this.items)
                    {
                        // A box is checked when its key shares any bit with the value; the setter
                        // only checks boxes and never clears them.
                        if ((value & i.Key) != 0)
                            i.Value.Checked = true;
                    }
                }
            }

            public ViewItemsPicker(ViewItemType? selected)
            {
                foreach (var i in this.items.Values)
                {
                    this.Controls.Add(new Div(i));
                }

                // The checkboxes are already added by this point; a null selection becomes
                // default, so no box is checked for a new view.
                this.Value = selected ?? default;
            }
        }
    }
}
