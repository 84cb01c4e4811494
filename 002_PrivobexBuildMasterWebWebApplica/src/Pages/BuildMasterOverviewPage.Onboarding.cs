/*
 * Builds the pieces of the home page that the onboarding checklist opens in modal windows: a
 * one-line status link for a single execution, a page about a free book, a page that imports a
 * tutorial application from a package feed, and a page that explains how to create an application.
 * The checklist in the main part of the page reads the onboarding settings these pages write.
 * Opening the book page sets FreeBookModalOpened. A tutorial import records
 * TutorialApplicationName before it queues an import execution, and the overview then finds the
 * tutorial application by that name.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    partial class BuildMasterOverviewPage
    {
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/buildmasteroverviewpage.cs.css"));
        }
        internal static ISimpleControl CreateExecutionControl(PipelineStageTargetExecutions_Extended e)
        {
            // Information is only the starting value, because every branch below overwrites it.
            // The run-state check comes first, so a run state of "X" decides the block type
            // whatever the execution status code is.
            var status = InfoBlockType.Information;
            if (e.ExecutionRunState_Code == "X")
            {
                // Under run state "X", a CanceledOn date gives Failed, and no such date leaves the
                // block in the Loading style.
                status = e.CanceledOn_Date.HasValue ? InfoBlockType.Failed : InfoBlockType.Loading;
            }
            else if (e.ExecutionStatus_Code == "S")
            {
                status = InfoBlockType.Complete;
            }
            else if (e.ExecutionStatus_Code == "E")
            {
                status = InfoBlockType.Failed;
            }
            else if (e.ExecutionStatus_Code == "W")
            {
                status = InfoBlockType.Warning;
            }
            else
            {
                // Any status code other than "S", "E" or "W", including null, falls through to
                // Pending.
                status = InfoBlockType.Pending;
            }
            var link = new Privobex.Web.Controls.SimpleHtml.A();
            // Only run state "C" links to the build overview page. Every other run state links to
            // the live execution page for Execution_Id.
            link.Href = (e.ExecutionRunState_Code == "C" ? Privobex.BuildMaster.Web.WebApplication.Pages.Builds.BuildOverviewPage.BuildUrl(e) : Privobex.BuildMaster.Web.WebApplication.Pages.Executions.ExecutionInProgressPage.BuildUrl(e.Execution_Id));
            // The stage name appears only when the row has an environment. For example, an
            // application App, release 1.0, build 3, environment set and stage Test reads "App 1.0
            // Build 3 to Test (start time)". Without an environment, the " to Test" part is
            // dropped.
            link.InnerText = (e.Environment_Id.HasValue ? e.Application_Name + " " + e.Release_Name + " Build " + e.Build_Number + " to " + e.PipelineStage_Name + " (" + WUtil.FormatUtcDateTime(e.ExecutionStart_Date, DateTimeFormat.Detailed) + ")" : e.Application_Name + " " + e.Release_Name + " Build " + e.Build_Number + " (" + WUtil.FormatUtcDateTime(e.ExecutionStart_Date, DateTimeFormat.Detailed) + ")");
            // Solid = false draws the block in its outlined style, and the P wrapper puts each
            // execution on its own line when several are listed.
            return new P(new InfoBlock(link) { BlockType = status, Solid = false });
        }
        [ModalPage]
        [CanonicalUrl("/homepage/free-book")]
        [PageTitle("How to Win at CI/CD and Influence Leaders")]
        private sealed class FreeBookInfoPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            /// <summary>
            /// Close travels as a query-string argument. The checklist's "No thanks" button passes
            /// true and its other buttons pass false.
            /// </summary>
            public static string BuildUrl(bool close) => HttpArgumentProvider.BuildUrl<FreeBookInfoPage>(Arg("Close", close));

            [Privobex.Web.HttpArgs.QueryStringArgument]
            public bool Close { get; set; }

            protected override void CreateChildControls()
            {
                // The flag is set before the Close check, so a "No thanks" request still counts as
                // having opened the book page. The checklist uses that flag both to tick the book
                // step and to decide whether onboarding is finished.
                BuildMasterConfig.Onboarding.FreeBookModalOpened = true;
                if (this.Close)
                {
                    // With Close set, the modal shuts at once and none of the content below is
                    // added.
                    this.CloseModalWindow();
                    return;
                }
                this.MainContent.Add(new H2("Want to learn how to succeed with BuildMaster?"));
                this.MainContent.Add(
                    new P(
                        "Privobex's founder and CEO, Sam Rivera, wrote the book on adopting CI/CD in organizations. ",
                        "While this book isn't a BuildMaster training guide per se, it will help you learn how to use BuildMaster to setup a CI/CD pipeline ",
                        "and demonstrate to stakeholders that your automation efforts have real value and are worth the investment. "
                    )
                );
                this.MainContent.Add(
                    new H2("How can I get a free copy?"),
                    new P(
                        new ButtonLink("https://privobex.example/support/resources/ebooks/win-cicd-influence-leaders?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "Get my free copy at privobex.example.")
                        { Target = "_blank" }
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }

        [ModalPage]
        [CanonicalUrl("/homepage/import-tutorial-application")]
        [PageTitle("Create Tutorial Application")]
        [SecuredTaskRequired(BuildMasterSecuredTask.CreateApplication)]
        private sealed class ImportTutorialApplicationPage : BuildMasterSimplePage
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportTutorialApplicationPage>();

            protected override void CreateChildControls()
            {
                // Server-side validation rejects a name that the application cache already holds.
                // The check sees the untrimmed value, while the import later uses the trimmed one.
                var txtApplicationName = new AhTextInput
                {
                    Value = "ProfitCalc Tutorial",
                    Required = true,
                    ServerValidate = val => ApplicationCache.GetApplication(val) == null ? new ValidationResults(true) : new ValidationResults(false, "The application \"" + val + "\" already exists.")
                };
                this.MainContent.Add
                (
                    new InfoBox(InfoBoxType.Exclamation,
                    new P("This will create the \"ProfitCalc Tutorial\" application in your instance of BuildMaster. "),
                    new P("Note that you can recreate or delete this sample at any time, so explore away!")
                ),
                new SlimFormField("Application name:", txtApplicationName),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Create Tutorial Application",
                        ClickAsync = async () =>
                        {
                            // Stops the click when the name failed validation, so no feed work is
                            // done and no execution is created.
                            if (!this.IsValid)
                            {
                                return;
                            }
                            //Only create project when there is feed
                            await ProGetClient.EnsureTemplatesSourceAsync();
                            // The returned feed info supplies both the feed that is searched for
                            // versions and the package source id that is written into the import
                            // execution.
                            var feedInfo = await ProGetClient.TryCreateTemplatesSourceAsync();

                            var packageName = new UniversalPackageId("Tutorials.ProfitCalc");

                            var versions = await feedInfo.UpackFeed.ListPackageVersionsAsync(packageName);
                            // Keeps versions whose major equals the compatible major and whose
                            // minor is no higher than the compatible minor, then takes the
                            // highest. For example, with a compatible 6.2 and feed versions 6.0,
                            // 6.2, 6.3 and 7.0, the result is 6.2.
                            var latestSomething = versions.Where(packageVersion => packageVersion.Version.Major == Pages.Applications.ExportTemplatePage.AppTemplatCompatVersionMaj && packageVersion.Version.Minor <= Pages.Applications.ExportTemplatePage.AppTemplatCompatVersionMin).OrderByDescending(packageVersion => packageVersion.Version).FirstOrDefault();
                            if (latestSomething == null)
                            { 
                                // When no version qualifies, the click ends with nothing created
                                // and the modal stays open.
                                return;
                            }

                            // The import is described as a serializable object and is not run
                            // here. CreateMissingEnvironments and ImportHistory ask the import to
                            // add environments that the instance lacks and to bring along the
                            // package's history.
                            var importExecution = new Privobex.BuildMaster.Applications.ImportExport.ImportApplicationExecution
                            {
                                ApplicationName = txtApplicationName.Value.Trim(),
                                PackageName = "Tutorials.ProfitCalc",
                                PackageSourceId = feedInfo.PackageSourceData.ResourceInfo.Id,
                                PackageVersion = latestSomething.Version.ToString(),
                                CreateMissingEnvironments = true,
                                ImportHistory = true,
                                CreatedByUser = User.UserInfo
                            };

                            // This name is stored before the execution is queued, so the overview
                            // page already treats the new application as the tutorial one when it
                            // appears. A later ResetOnboarding clears the name.
                            BuildMasterConfig.Onboarding.TutorialApplicationName = importExecution.ApplicationName;
                            // Queues a manual "Import Application" execution whose payload is the
                            // serialized import object. The high-availability setting is passed
                            // through as a Y/N indicator, and the call returns the new execution
                            // id.
                            var executionId = (await DB.Executions_CreateManualExecutionAsync(
                                "Import Application",
                                importExecution.SerializeToPersistedObjectXml(),
                                (YNIndicator)(BuildMasterConfig.Service.HighAvailabilityMode)
                            )).Value;
                            // Wakes the execution dispatcher so that the queued import can start
                            // without waiting for the dispatcher's next pass.
                            BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                            // Closes the modal and sends the parent page to the in-progress view
                            // of the new execution.
                            this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(executionId));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
            }
        }

        [ModalPage]
        [CanonicalUrl("/homepage/new-application")]
        [PageTitle("Create your first real application")]
        [SecuredTaskRequired(BuildMasterSecuredTask.CreateApplication)]
        private sealed class CreateFirstApplicationPage : BuildMasterSimplePage
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateFirstApplicationPage>();

            protected override void CreateChildControls()
            {
                // This page only shows instructions. The Applications link uses Target "_top", so
                // it opens in the whole browser window rather than inside the modal frame.
                this.MainContent.Add
                (
                    new InfoBox(InfoBoxType.Exclamation,
                    new P(
                        "To create a new application in BuildMaster, look for the application selector in the top navigation: it says ", new I("Search applications...")
                    ),
                    new P(
                        "You can also create a new application by going to ",
                        new A(AllApplicationsPage.BuildUrl(), "Applications") { Target = "_top" }, " > Create Application."
                    )
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
            }
        }
    }
}
