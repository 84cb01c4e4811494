/*
 * Shows the log of one test result in a popup window. A Lazy wrapper loads the pipeline stage
 * target execution once; the security interface properties and CreateChildControls both read it,
 * so the checks and the page use the same row. The test result is found by execution ID, group
 * name and test sequence; if none exists the modal closes, otherwise its status code picks the
 * styling and the log text is shown below the heading.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    using Privobex.BuildMaster.Data;
    using Privobex.BuildMaster.Data.Tables;
    using Privobex.BuildMaster.Web.Security;
    using Privobex.Web;
    using Privobex.Web.Controls;
    using Privobex.Web.Controls.ButtonLinks;
    using Privobex.Web.Controls.Layout;
    using Privobex.Web.Controls.SimpleHtml;
    using Privobex.Web.HttpArgs;
    using Privobex.Web.PageFree;
    using Privobex.Web.ClientResources;
    using System;
    using System.Linq;
    using Privobex.Security;
    using Privobex.BuildMaster.Data.Domains;


    [ModalPage, CanonicalUrl("/executions/view-test-log"), SecuredTaskRequired(BuildMasterSecuredTask.ViewTestLog)]
    internal sealed class ViewTestLogPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        /// <summary>
        /// Loaded at most once per page instance and shared by the security properties and page
        /// building.
        /// </summary>
        private Lazy<PipelineStageTargetExecutions_Extended> getExecution;

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        public ViewTestLogPage()
        {
            // The lambda reads ExecutionId when Value is first used, not when the page is
            // constructed.
            this.getExecution = new Lazy<PipelineStageTargetExecutions_Extended>(() => DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId));
        }
        [QueryStringArgument]
        public int ExecutionId { get; set; }
        [QueryStringArgument]
        public string GroupName { get; set; }
        [QueryStringArgument]
        public int TestSequence { get; set; }
        /// <summary>
        /// Application and environment for the security checks come from the same lazily loaded
        /// execution row that the page renders.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getExecution.Value.Application_Id;
        int? ISecuredByEnvironment.EnvironmentId => this.getExecution.Value.Environment_Id;

        public static string BuildUrl(int executionId, string groupName, int testSequence)
        {
            return HttpArgumentProvider.BuildUrl<ViewTestLogPage>(
                Arg(nameof(ExecutionId), executionId),
                Arg(nameof(GroupName), groupName),
                Arg(nameof(TestSequence), testSequence)
            );
        }

        protected override void CreateChildControls()
        {
            var execution = this.getExecution.Value;

            this.Title = $"Log for build {execution.Build_Number} for {execution.Application_Name} {execution.Release_Name}";

            // Only the first matching row is used; with none the modal closes instead of
            // rendering.
            var testResult = DB.BuildTestResults_GetTestLog(this.ExecutionId, this.GroupName, this.TestSequence).FirstOrDefault();
            if (testResult == null)
            {
                this.CloseModalWindow();
                return;
            }

            var info = new InfoBlock(TestStatusCodes.GetName(testResult.TestStatus_Code)) { Solid = true };
            if (testResult.TestStatus_Code == "P")
                info.BlockType = InfoBlockType.Success;
            else if (testResult.TestStatus_Code == "I")
                info.BlockType = InfoBlockType.Warning;
            else
                info.BlockType = InfoBlockType.Error;

            this.MainContent.Add(
                new Div(
                    new TitledContainer(
                        new TitledContainerHeading(
                            $"{testResult.Group_Name} - {execution.Application_Name} {execution.Release_Number} Build {execution.Build_Number}",
                            new Div(info)
                            {
                                Class = "block-container"
                            }
                        ),
                        new Pre(testResult.TestResult_Text) { Class = "result-text" }
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                )
                {
                    Class = "view-test-log-page"
                }
            );
        }
        protected override void AddSideBySideResources()
        {
            // Adds the page's own stylesheet, named after the page file, beside the page.
            this.IncludeClientResource(new StylesheetResource("/pages/executions/viewtestlogpage.cs.css"));
        }
    }
}
