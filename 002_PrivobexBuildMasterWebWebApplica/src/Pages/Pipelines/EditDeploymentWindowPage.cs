/*
 * Serves a modal page that creates or edits one deployment window on a pipeline stage's gate.
 * CreateChildControls finds the stage in the working pipeline. When Index is given, it fills two
 * time pickers and a weekday tag box from the existing window. The Save postback builds a fresh
 * DeploymentWindow, puts it at Index or appends it, then saves the working pipeline and closes the
 * modal. BuildUrl produces links to this page with the pipeline id, stage name and optional index.
 */
using System;
using System.Globalization;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [Privobex.Web.PageFree.ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [Privobex.Web.PageFree.CanonicalUrl("/pipelines/deployment-window")]
    [Privobex.Web.PageFree.PageTitle("Create Deployment Window")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class EditDeploymentWindowPage : PipelineEditorPage
    {
        /// <summary>
        /// Leaving index null gives a URL for creating a window; a value targets that position in
        /// the stage gate's DeploymentWindows list.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null)
        {
            return HttpArgumentProvider.BuildUrl<EditDeploymentWindowPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(StageName), stageName),
                Arg(nameof(Index), index)
            );
        }

        [QueryStringArgument]
        public string StageName { get; set; }
        /// <summary>
        /// Null means create mode; a value is used directly as a list position without a range
        /// check.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        protected override void CreateChildControls()
        {
            // The null-conditional covers a missing working pipeline, so both that case and an
            // unknown stage name end in closing the modal instead of rendering the form.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            // In create mode dw is null, and every prefill below falls back to its default.
            var dw = this.Index.HasValue ? stage.Gate.DeploymentWindows[this.Index.Value] : null;

            // Stored times are converted to local time and only the time of day is kept; a missing
            // window or missing Start or End shows midnight (TimeSpan.Zero).
            var ctlStartTime = new TimePicker { TimeFromMidnight = dw?.Start?.ToLocalTime().TimeOfDay ?? TimeSpan.Zero };
            var ctlEndTime = new TimePicker { TimeFromMidnight = dw?.End?.ToLocalTime().TimeOfDay ?? TimeSpan.Zero };
            // The tags offered are the current culture's day names, with the window's Days
            // preselected; an empty array stands in when there are none.
            var ctlDayOfWeek = new TagTextBox((CultureInfo.CurrentCulture).DateTimeFormat.DayNames, dw?.Days ?? new string[0]) { Placeholder = "any" };

            var ctlMessage = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    var startTime = ctlStartTime.TimeFromMidnight;
                    var endTime = ctlEndTime.TimeFromMidnight;
                    // Both pickers must hold a time before anything is changed; otherwise the
                    // click throws and the pipeline is left as it was.
                    if (startTime == null || endTime == null)
                        throw new InvalidOperationException("Start and end times must be set.");

                    // An empty weekday selection is stored as null, not an empty array. The times
                    // are saved as TimeSpan strings, so 9:30 becomes "09:30:00". They go into
                    // StartTime and EndTime, while the prefill above reads Start and End.
                    var window = new DeploymentWindow
                    {
                        Days = (ctlDayOfWeek.SelectedTags.Count > 0) ? ctlDayOfWeek.SelectedTags.ToArray() : null,
                        StartTime = startTime.ToString(),
                        EndTime = endTime.ToString()
                    };

                    // Replacing in place keeps the window's position in the list; a new window
                    // always goes at the end.
                    if (this.Index != null)
                        stage.Gate.DeploymentWindows[this.Index.Value] = window;
                    else
                        stage.Gate.DeploymentWindows.Add(window);

                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                ctlMessage,
                new SlimFormField("Start time:", ctlStartTime),
                new SlimFormField("End time:", ctlEndTime),
                new SlimFormField("Week days:", ctlDayOfWeek),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
