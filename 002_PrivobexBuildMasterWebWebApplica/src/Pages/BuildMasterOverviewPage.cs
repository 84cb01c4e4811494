/*
 * Renders the system overview home page and the AJAX endpoints that fill parts of it after load. A
 * request first passes a license gate. The page then opens one database context and builds a
 * banner, a top area, and two columns. The top area is either the onboarding checklist or, once
 * the getting-started guide is hidden, notices for the improvement program and dark mode. The
 * checklist derives every step's state from live data (applications, users, privileges, servers)
 * and from onboarding settings that other pages and actions write. Internet access, active
 * releases and blog news are loaded later through AjaxDelegateRenderer callbacks. Each callback
 * writes HTML straight to the response, and the news HTML is cached for an hour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Users;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [CanonicalUrl("/")]
    [PageTitle("System Overview")]
    [Privobex.Licensing.LicenseNotRequired]
    internal sealed partial class BuildMasterOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BuildMasterOverviewPage>();

        public override Task ProcessRequestAsync(HttpContext context)
        {
            // The redirect happens only when the license is invalid and the guide is hidden. While
            // the guide is shown, the checklist itself carries the license boxes, so the page
            // still renders.
            if (!((LicenseDetails)LicensingInformation.Current).IsValid && BuildMasterConfig.Onboarding.HideGettingStartedOnHomePage)
            {
                context.Response.Redirect(LicensingOverviewPage.BuildUrl());
                // After the redirect, a completed null task is returned so that the base class
                // does not render the page.
                return PrivobexLib.NullTask;
            }

            return base.ProcessRequestAsync(context);
        }

        protected async override Task CreateChildControlsAsync()
        {
            using (var db = new Context())
            {
                // The hide setting switches both the banner text and the top area. A shown guide
                // puts a welcome banner over the checklist, and a hidden one puts the page title
                // over the top panel. Every awaited builder runs inside this using block, because
                // the context is disposed when the block ends.
                this.MainContent.Add(
                    new Banner(BuildMasterConfig.Onboarding.HideGettingStartedOnHomePage ? this.Title : "Welcome to BuildMaster!"),
                    new ContentContainer(
                        !BuildMasterConfig.Onboarding.HideGettingStartedOnHomePage ? await this.CreateOoobControls(db) : await this.CreateTopPanel(db),
                        new TwoColumnContainer(
                            await this.CreateLeftPanel(db),
                            this.CreateRightPanel()
                        )
                    )
                );
            }
        }

        private async Task<ISimpleControl> CreateOoobControls(Context db)
        {
            // Despite its name, this holds every application that the cache returns and is not
            // limited to three.
            var topthreeApps = ApplicationCache.GetApplications(false);
            // The tutorial application is matched by its stored name, ignoring case. When no name
            // is stored, Equals against null is false for every entry, so this stays null and the
            // first application counts as the "other" one below.
            var tutorialApplicationId = topthreeApps.FirstOrDefault(a => a.Application_Name.Equals(BuildMasterConfig.Onboarding.TutorialApplicationName, StringComparison.OrdinalIgnoreCase))?.Application_Id;
            var otherApplicationId = topthreeApps.FirstOrDefault(a => !a.Application_Name.Equals(BuildMasterConfig.Onboarding.TutorialApplicationName, StringComparison.OrdinalIgnoreCase))?.Application_Id;

            // Both conditions must hold: every user is named Admin, and the current directory is
            // the built-in one. An empty user list also counts as only the built-in admin, because
            // All is true on an empty sequence.
            var onlyBuiltInAdmin = (await db.Users_GetUsersAsync()).Users.All(u => u.User_Name.Equals("Admin", StringComparison.OrdinalIgnoreCase)) && this.User.CurrentUserDirectory is BuiltInDirectory;
            var privileges = await db.Security_GetPrivilegesAsync(BuildMasterConfig.Web.UserDirectoryId, null);
            // Looks for the role and principal names "Administer" and "Anonymous" among the
            // privileges of the configured user directory. Any match keeps the security step open.
            var anonymousHasAdminAccess = privileges.Any(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");
            var servers = await db.Servers_GetServersAsync(null);
            // The list counts as local only when every server's agent is exactly LocalAgent, and
            // an empty server list also gives true.
            var onlyLocalAgent = servers.All(s => s.Agent_Configuration.IsExactType<LocalAgent>());
            // More than two applications are needed. For example, a tutorial and one real
            // application give a count of 2 and leave the last step open, while a third
            // application ticks it.
            bool secondAppAdded = topthreeApps.Count > 2;
            var shouldSimpleFinish = tutorialApplicationId != null
                && BuildMasterConfig.Onboarding.FreeBookModalOpened
                && otherApplicationId != null
                && onlyBuiltInAdmin == false
                && anonymousHasAdminAccess == false
                && onlyLocalAgent == false
                && secondAppAdded;

            // Finishing requires the tutorial application, another application, an opened book
            // page, users beyond the admin, no anonymous administration, a non-local server and
            // three or more applications. When the OnboardingComplete flag is still false, the
            // guide is hidden and an empty control is returned, so the next request shows the top
            // panel instead.
            if(shouldSimpleFinish)
            {
                if (BuildMasterConfig.Onboarding.OnboardingComplete == false)
                {
                    BuildMasterConfig.Onboarding.HideGettingStartedOnHomePage = true;
                    return new SimplePageControl();
                }
                else
                    BuildMasterConfig.Onboarding.OnboardingComplete = true;
            }

            var container = new SimplePageControl();
            // The install banner appears only before any tutorial application is recognized, and
            // even then only while the license is valid.
            if(tutorialApplicationId == null)
            {
                container.Controls.Add(new InfoBox(InfoBoxType.Hint,
                    new H2("BuildMaster has been installed successfully!"),
                    new P("To get started, we've created the following guide that will walk you through the recommended steps to get up and running with BuildMaster."),
                    new P("This getting started guide will automatically be hidden once you've completed the last step, or you can go to ", new A(AllSettingsPage.BuildUrl() + "#Onboarding.HideGettingStartedOnHomePage", "Admin > All Settings"), " to show or hide this guide completely.")
                )
                {
                    Visible = ((LicenseDetails)LicensingInformation.Current).IsValid // only show on valid license
                });
            }

            // The first box is shown when no license key is stored at all. The second is shown
            // when a key is stored but is not valid. The renderer probes internet access after
            // load and shows nothing unless that probe fails.
            container.Controls.AddRange(
                new InfoBox(InfoBoxType.Warning,
                    new H2("BuildMaster has been installed successfully, but requires a license key"),
                    new P("A license key is required to use BuildMaster. You can automatically request a BuildMaster Express or free 30-day trial of BuildMaster Enterprise key by clicking ", new I("Request A License Key"), ". If you already have a license key or would like to purchase a new license key, please visit ", PrivobexDotComLinks.HelpatPrivobex("Help at Privobex.example"), " and then enter it by clicking ", new I("Enter a License Key"), ". See our ", PrivobexDotComLinks.LicenseSelfServiceKb1810("KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide"), " for more information."),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(ChangeLicenseKeyPage.BuildUrl(), "Enter a License Key") { RefreshOnClose = true },
                        new OpenModalButtonLink(RequestLicenseKeyPage.BuildUrl(), "Request a License Key") { RefreshOnClose = true }
                    )
                )
                {
                    Visible = string.IsNullOrWhiteSpace(((LicenseDetails)LicensingInformation.Current).RawLicenseKey)
                },
                new InfoBox(InfoBoxType.Warning,
                    new H2("BuildMaster has been installed successfully, but..."),
                    new P("Your license key wasn't be automatically activated. This can happen if BuildMaster can't talk to the privobex.example (see the box below), or sometimes ", "the activation process timed out, and this page was displayed instead. You can ", new A(BuildUrl(), "try refreshing"), " this page, or manually activating the license."),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(AutoActivatePage.BuildUrl(), "Activate License...") { RefreshOnClose = true }
                    )
                )
                {
                    Visible = !string.IsNullOrWhiteSpace(((LicenseDetails)LicensingInformation.Current).RawLicenseKey) && ((LicenseDetails)LicensingInformation.Current).IsValid == false
                },
                new AjaxDelegateRenderer(CheckForInternet)
                {
                    LoadingContent = new InfoBlock("Checking for internet access...") { BlockType = InfoBlockType.Loading, Solid = false }
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Create Tutorial Application"),
                    new P(
                        "The easiest way to learn BuildMaster is with some hands-on training! We've built a quick ",
                        "sample application that shows you just how easy it is to use BuildMaster for CI/CD pipelines. ",
                        "You'll also be able to see some historical data, too! Note that you can recreate or delete this sample at any time, so explore away!"),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(ImportTutorialApplicationPage.BuildUrl(), "Create Tutorial Application...")
                    )
                )
                {
                    Visible = ((LicenseDetails)LicensingInformation.Current).IsValid && tutorialApplicationId == null && otherApplicationId == null
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Tutorial Application Created",
                        new ActionButtonContainer(
                            new ButtonLink(ApplicationOverviewPage.BuildUrl(tutorialApplicationId ?? 0), "View Application")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // This tick shows once any application exists. Its link uses 0 when the
                    // tutorial id is null.
                    Visible = tutorialApplicationId != null || otherApplicationId != null
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Create your first real application"),
                    new P("What application should you automate first? As discussed in Chapter 2 of ", new ModalHyperLink(BuildMasterOverviewPage.FreeBookInfoPage.BuildUrl(false), "How to Win at CI/CD"), ", your POC will should not only demonstrate the technical aspects of CI/CD to your colleagues, but also demonstrate the benefits to the business."),
                    new P("Pick the Goldilocks problem to solve. If it's too trivial (like a basic website), then your colleagues / higher-ups may not see the real value in your efforts. If it's too monstrous, it might be too risky to even try (if you can even automate it). You can't run a marathon without training."),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateFirstApplicationPage.BuildUrl(), "Create New Application...")
                    )
                )
                {
                    // Asks for a real application only after the tutorial application exists and
                    // no other application does.
                    Visible = tutorialApplicationId != null && otherApplicationId == null
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Create your first real application",
                        new ActionButtonContainer(
                            new ButtonLink(ApplicationOverviewPage.BuildUrl(otherApplicationId ?? 0), "View Application")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // Any application that does not match the stored tutorial name ticks this
                    // step.
                    Visible = otherApplicationId != null
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Request a free copy of \"How to Win at CI/CD\""),
                    new P("Privobex's founder and CEO, Sam Rivera, wrote the book on adopting CI/CD in organizations. While this book isn't a BuildMaster training guide per se, it will help you learn how to use BuildMaster to setup a CI/CD pipeline and demonstrate to stakeholders that your automation efforts have real value and are worth the investment."),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(BuildMasterOverviewPage.FreeBookInfoPage.BuildUrl(true), "No thanks") { RefreshOnClose = true },
                        new OpenModalButtonLink(BuildMasterOverviewPage.FreeBookInfoPage.BuildUrl(false), "Get My Free Copy...") { RefreshOnClose = true }
                    )
                )
                {
                    Visible = otherApplicationId != null && BuildMasterConfig.Onboarding.FreeBookModalOpened == false
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Free \"How to Win at CI/CD\" book requested",
                        new ActionButtonContainer(
                            new OpenModalButtonLink(BuildMasterOverviewPage.FreeBookInfoPage.BuildUrl(false), "Get Another Copy")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    Visible = BuildMasterConfig.Onboarding.FreeBookModalOpened
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Add other users to BuildMaster"),
                    new P("BuildMaster is not just your new automation superpower, it's a way for you to bring everyone involved in developing, testing, and deploying software ", "together. This way, they won't need to ask for the status of a build, and can self-deploy their own releases."),
                    new P("You can also enable Active Directory and Windows Integrated Authentication on the Administration page, but we recommend configuring that later, ", "once you and your team has started proving the value of CI/CD."),
                    new ActionButtonContainer(
                        new ButtonLink(UsersPage.BuildUrl(), "Edit Users")
                    )
                )
                {
                    // The users step opens after a real application exists, while only the
                    // built-in Admin account is present.
                    Visible = otherApplicationId != null && onlyBuiltInAdmin == true
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Add other users to BuildMaster",
                        new ActionButtonContainer(
                            new ButtonLink(UsersPage.BuildUrl(), "Edit Users")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // Adding any user other than Admin, or signing in through a directory other
                    // than the built-in one, ticks this step.
                    Visible = onlyBuiltInAdmin == false
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Configure security in BuildMaster"),
                    new P("You can create finely-grained security and access control policies in BuildMaster. This is done by giving principals (users or groups) permission to perform certain tasks.", "You can scope these permissions to be environment- or application-specific."),
                    new P("For example, you can create a policy such as:", new I("The HDARS Developers group may Deploy to the Development environment.")),
                    new ActionButtonContainer(
                        new ButtonLink(TasksPage.BuildUrl(), "Edit Tasks")
                    )
                )
                {
                    // Security becomes the open step once other users exist and the anonymous
                    // principal still holds the Administer role.
                    Visible = onlyBuiltInAdmin == false && anonymousHasAdminAccess == true
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Secure this instance of BuildMaster",
                        new ActionButtonContainer(
                            new ButtonLink(TasksPage.BuildUrl(), "Edit Tasks")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // This tick depends only on anonymous not having Administer. An instance where
                    // anonymous never had that role shows it as done from the start.
                    Visible = anonymousHasAdminAccess == false
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Add other servers to BuildMaster"),
                    new P("BuildMaster deploys your applications to the servers that you configure, whether they are ", "physical (bare metal), virtual, or even nonexistent (i.e. one that you will provision later using Otter). ", "While it's pretty easy to connect to other servers using the Privobex Agent, PowerShell, or SSH, we don't recommend doing that ", "right away, at least until you're ready to deploy."),
                    new ActionButtonContainer(
                        new ButtonLink(ServerOverviewPage.BuildUrl(), "View Servers")
                    )
                )
                {
                    // The servers step opens once anonymous administration is gone and every
                    // server still uses the local agent.
                    Visible = anonymousHasAdminAccess == false && onlyLocalAgent == true
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Add other servers to BuildMaster",
                        new ActionButtonContainer(
                            new ButtonLink(ServerOverviewPage.BuildUrl(), "View Servers")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // Any server whose agent is not exactly LocalAgent ticks this step.
                    Visible = onlyLocalAgent == false
                }
            );

            container.Controls.Add(new InfoBox(InfoBoxType.Exclamation,
                    new H2("TODO: Add more applications to BuildMaster (Last Step!)"),
                    new P("Now that you've gotten your proof-of-concept application configured and added some servers to BuildMaster, just rinse and repeat. ", "We'll be standing by in support to help."),
                    new ActionButtonContainer(
                        new ButtonLink(AllApplicationsPage.BuildUrl(), "View Applications")
                    )
                )
                {
                    // The last step opens after a non-local server exists and there are still two
                    // or fewer applications.
                    Visible = onlyLocalAgent == false && secondAppAdded == false
                },
                new InfoBox(InfoBoxType.Hint,
                    new H2(
                        "✓ Create More Applications",
                        new ActionButtonContainer(
                            new ButtonLink(AllApplicationsPage.BuildUrl(), "View Applications")
                        ) { Style = "float: right;margin-top:-6px;" }
                    )
                )
                {
                    // The closing note also holds an action link to ResetOnboarding, which clears
                    // the onboarding flags. RefreshOnClose then reloads the page so the checklist
                    // is rebuilt from the cleared values.
                    Visible = secondAppAdded == true
                }, new P(
                    new I(
                        "These getting started steps will automatically be hidden once you've completed the last of six steps, or you can go to ", new A(AllSettingsPage.BuildUrl() + "#Onboarding.HideGettingStartedOnHomePage", "Admin > All Settings"), " to show or hide this guide completely. You can also ",
                        new ActionHyperLink(ActionHandlerDirective.Create(ResetOnboarding), "reset the checkboxes") { RefreshOnClose = true },
                        " on some of the steps you've completed if you'd like."
                    )
                )
            );

            return container;
        }

        /// <summary>
        /// The method does no awaiting and wraps its result in a finished task. The db parameter is
        /// not read here.
        /// </summary>
        private Task<SimplePageControl> CreateTopPanel(Context db)
        {
            var appCount = ApplicationCache.GetApplications(false).Count;
            var container = new SimplePageControl();
            // The improvement-program hint appears only when that program's setting is 0 and there
            // are at least two applications. Within that, only users allowed to edit system
            // configuration see it.
            if (BuildMasterConfig.Diagnostics.CeipEnabled == 0 && appCount > 1)
            {
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.EditSystemConfiguration))
                {
                    container.Controls.Add(
                        new InfoBox(InfoBoxType.Hint,
                        new H2("Help us Improve BuildMaster!"),
                        new P("Our software products are driven by our users. We rely on your feedback to not only improve quality, reliability, and performance, but to understand the features you are actually using (and how you're using them) so we can build better software for you."),
                        new P("The easiest way to have your voice heard is by opting-in to our ", new A("https://privobex.example/support/documentation/various/ceip/overview?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "Customer Experience Improvement Program (CEIP)") { Target = "_blank" }, "."),
                        new ActionButtonContainer(
                            new ButtonLink(CeipPage.BuildUrl(), "Learn More...") { Class = "button solid green" }
                        )
                        ));
                }
            }

            // The dark-mode prompt is added only for a user who has neither dark mode on nor the
            // prompt dismissed. Both flags come from per-user configuration.
            if (!UserConfig.DarkMode && !UserConfig.HideDarkModePrompt)
            {
                container.Controls.Add(CreateDarkModeMessage());
            }


            return Task.FromResult(container);
        }

        /// <summary>
        /// The "No Thanks" button runs HideDarkModeMessage through an action handler, and its
        /// UpdateOnClose target is this same box.
        /// </summary>
        private static InfoBox CreateDarkModeMessage()
        {
            var cancel = new ActionButtonLink(ActionHandlerDirective.Create(HideDarkModeMessage), "No Thanks");
            InfoBox infobox = new InfoBox(InfoBoxType.Exclamation,
                    new H2("BuildMaster now has a dark mode!"),
                    new P("You can enable or disable dark mode anytime by checking ", new I("Dark Mode"), " in your ", new ModalHyperLink(UserPreferencesPage.BuildUrl(), "user preferences") { RefreshOnClose = true }, "."),
                    new ActionButtonContainer(
                        cancel,
                        new OpenModalButtonLink(UserPreferencesPage.BuildUrl(), "Preferences") { RefreshOnClose = true }
                    )
                )
            {
                // This repeats the caller's condition, so a re-render of the box after
                // HideDarkModePrompt is set evaluates to hidden.
                Visible = !UserConfig.DarkMode && !UserConfig.HideDarkModePrompt
            };
            // The extra class lets the page stylesheet included by AddSideBySideResources target
            // this box.
            infobox.Classes.Add("dark-mode-prompt");
            cancel.UpdateOnClose = infobox;
            return infobox;
        }

        /// <summary>
        /// Keeps active releases that have reached some pipeline stage and that the user may view,
        /// with the most recently promoted first. The result is a table with a row per release, or
        /// a single paragraph when no release qualifies.
        /// </summary>
        private static async Task<ISimpleControl> CreateActiveReleasesContents(Context db)
        {
            var releases = (await db.Releases_GetReleasesAsync(null, "Active")).Where(r => r.Furthest_PipelineStage_Name != null).Where(r => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewRelease, applicationId: r.Application_Id)).OrderByDescending(r => r.Latest_Promoted_Date).ToList();
            if (!releases.Any())
                return new P("There are no active releases.");

            // Each release is paired with its cached pipeline, which decides whether the release
            // name is drawn as a colored block.
            var releasesWithPipelines = releases.Select(r => new { r, p = PipelineCache.GetPipeline(r.Application_Id, r.Pipeline_Name) });

            return new StyledTable(
                from rp in releasesWithPipelines
                select new StyledTableRow(
                    new A(ApplicationOverviewPage.BuildUrl(rp.r.Application_Id), rp.r.Application_Name),
                    new StyledTableCell(
                        new[]
                        {
                            new A(ReleaseOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Release_Id), rp.r.Release_Name)
                            {
                                // Both anchors are always created, and exactly one is visible. The
                                // plain link shows when the pipeline has no color, and the colored
                                // block shows otherwise.
                                Visible = string.IsNullOrWhiteSpace(rp.p.Pipeline?.Color)
                            },
                            new A(ReleaseOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Release_Id), rp.r.Release_Name)
                            {
                                Visible = !string.IsNullOrWhiteSpace(rp.p.Pipeline?.Color),
                                Class = "pipeline-block",
                                Attributes =
                                {
                                    { "title", rp.r.Pipeline_Name }
                                },
                                Style = "background-color: " + rp.p.Pipeline?.Color +"; color: " + WUtil.GetContrastingTextColor(rp.p.Pipeline?.Color ?? "#ffffff")

                            }
                        }
                    ),
                    new InfoBlock(
                        new A(
                            BuildOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Latest_Build_Id.Value),
                            rp.r.Latest_Promotion_PipelineStage_Name + " (Bld " + rp.r.Latest_Build_Number + ", " + WUtil.FormatUtcDateTime(rp.r.Latest_Promoted_Date, DateTimeFormat.Detailed) + ")"
                        )
                    )
                    {
                        // A promotion status of "Failed" maps to Failed and "Completed" maps to
                        // Complete. Any other status name shows as Information.
                        BlockType = rp.r.Latest_PromotionStatus_Name == "Failed" ? InfoBlockType.Failed : (rp.r.Latest_PromotionStatus_Name == "Completed" ? InfoBlockType.Complete : InfoBlockType.Information),
                        Solid = false
                    }
                )
            );
        }

        /// <summary>
        /// The help links are always added. The news box is added only when a news feed URL is
        /// configured.
        /// </summary>
        private Div CreateRightPanel()
        {
            var container = new Div();

            container.Controls.Add(
                new TitledContainer("BuildMaster Help & Support",
                    new Ul(
                        new Li(
                            new A("https://privobex.example/support?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Support Portal")
                            {
                                Target = "_blank"
                            }
                        ),
                        new Li(
                            new A("https://privobex.example/support/documentation?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Documentation")
                            {
                                Target = "_blank"
                            }
                        ),
                        new Li(
                            new A("https://privobex.example/support/slack?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Slack Workspace")
                            {
                                Target = "_blank"
                            }
                        ),
                        new Li(
                            new A("https://privobex.example/support/questions?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Q &  A Site")
                            {
                                Target = "_blank"
                            }
                        ),
                        new Li(
                            new A("https://privobex.example/support/tutorials?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Tutorials")
                            {
                                Target = "_blank"
                            }
                        ),
                        new Li(
                            new A("https://privobex.example/support/ticket?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Create Support Ticket")
                            {
                                Target = "_blank"
                            }
                        )
                    )
                )
            );

            ISimpleControl latestNewsControl;
            // An empty feed URL yields an empty literal, which the check further down never
            // attaches.
            if (string.IsNullOrEmpty(BuildMasterConfig.ServiceUrls.PrivobexNewsRss))
            {
                latestNewsControl = new LiteralHtml();
            }
            else if (this.Context.Cache[this.GetType().FullName + "::RssContent"] is string rssContent)
            {
                // Cached HTML from an earlier AJAX call is emitted directly. The key uses
                // GetType().FullName, which for this sealed page equals the typeof-based key that
                // GetLatestNewsAsync writes.
                latestNewsControl = new LiteralHtml(rssContent, false);
            }
            else
            {
                // On a cache miss, the news is fetched after page load by GetLatestNewsAsync, so a
                // slow feed does not delay the page.
                latestNewsControl = new AjaxDelegateRenderer(GetLatestNewsAsync);
            }

            if(!string.IsNullOrEmpty(BuildMasterConfig.ServiceUrls.PrivobexNewsRss))
                container.Controls.Add(new TitledContainer("Latest News from Privobex's Blog", latestNewsControl));

            return container;
        }

        /// <summary>
        /// Fetches the configured feed and renders up to its first ten items, grouped under
        /// headings by publication date.
        /// </summary>
        private static async Task<ISimpleControl> CreateLatestNewsControlFromRssAsync()
        {
            var request = WebRequest.CreateHttp(BuildMasterConfig.ServiceUrls.PrivobexNewsRss);
            // GZip and Deflate are both accepted, and the response is decompressed transparently
            // before XML parsing.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            {
                var xdoc = XDocument.Load(stream);
                // Take(10) runs before grouping, so the ten items are bucketed in feed order.
                // Buckets are checked from newest to oldest against local midnight. For example,
                // an item from three days ago fails the "Today" and "Yesterday" checks and lands
                // in "The Past Week". Each link gets tracking query parameters appended.
                var items = from i in xdoc.Descendants("item").Take(10)
                            let date = (DateTime)i.Element("pubDate")
                            let title = (string)i.Element("title")
                            let link = (string)i.Element("link") + "?utm_source=buildmaster&utm_medium=latestnews&utm_campaign=bminternal62"
                            group new { title, link } by
                                date >= DateTime.Today ? "Today"
                                : date >= DateTime.Today.AddDays(-1) ? "Yesterday"
                                : date >= DateTime.Today.AddDays(-7) ? "The Past Week"
                                : date >= DateTime.Today.AddMonths(-1) ? "The Past Month"
                                : "Older" into c
                            select new
                            {
                                // Groups come out in the order their first item appears in the
                                // feed, not in a fixed bucket order.
                                category = c.Key,
                                items = from i in c
                                        select new { i.title, i.link }
                            };
                // Builds a nested list with a heading per date bucket and that bucket's links
                // beneath it, each opening in a new window.
                return new Ul(
                    from c in items
                    select new Li(
                        new H4(c.category),
                        new Ul(
                            from i in c.items
                            select new Li(new A(i.link, i.title) { Target = "_blank" })
                        )
                    )
                );
            }
        }


        /// <summary>
        /// Both execution lists keep only rows whose application and environment the user may
        /// manage, and both render each row through CreateExecutionControl. The active-releases
        /// table is deferred to an AJAX call.
        /// </summary>
        private async Task<Div> CreateLeftPanel(Context db)
        {
            var container = new Div();

            // Executions in progress are shown newest start first.
            var executions = (await db.Builds_GetExecutionsInProgressAsync())
                .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageExecution, null, e.Application_Id, e.Environment_Id))
                .OrderByDescending(e => e.ExecutionStart_Date)
                .ToList();

            container.Controls.Add(
                new TitledContainer("Current Deployments",
                    from e in executions
                    select CreateExecutionControl(e),
                    new P("There are no current deployments.") { Visible = !executions.Any() }
                )
            );

            // Only the ten most recent deployments are fetched before filtering by permission and
            // end date, so fewer than ten may appear. They are ordered by end time, newest first.
            var deployments = (await db.Builds_GetRecentDeploymentsAsync(10)).Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageExecution, null, e.Application_Id, e.Environment_Id)).Where(e => e.ExecutionEnded_Date.HasValue).OrderByDescending(e => e.ExecutionEnded_Date).ToList();

            container.Controls.Add(
                new TitledContainer("Recent Deployments",
                    from e in deployments
                    select CreateExecutionControl(e),
                    new P("There are no recent deployments.") { Visible = !deployments.Any() }
                ),
                new TitledContainer("Active Releases", new AjaxDelegateRenderer(GetActiveReleases))
            );

            return container;
        }

        /// <summary>
        /// Sends a HEAD request to a fixed feed host. Reaching it writes nothing, so the
        /// placeholder is replaced by empty content.
        /// </summary>
        [AjaxMethod]
        private static async Task CheckForInternet(HttpContext context)
        {
            var request = WebRequest.Create("https://proget.privobex.example/");
            request.Method = "HEAD";
            Exception exception;
            try
            {
                // Any response ends the method without output. WebRequest throws for failures such
                // as non-success status codes, and those fall into the catch below.
                using (var response = await request.GetResponseAsync())
                    return;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // Only a failed request reaches this point, and the message of the caught exception is
            // shown to help diagnose proxy settings.
            ISimpleControl control = new InfoBox(InfoBoxType.Error,
                new H2("Error accessing GitHub.com / Privobex.example"),
                new P("While outside internet access isn't required to use BuildMaster, we strongly recommend enabling it while you're just getting started. ", "The built-in tutorial (below) and the application templates we've built use privobex.example and github.com to show you how to make the most ", "out of BuildMaster."),
                new P("The specific error message was: ", new I(exception?.Message), ". This is typically caused by default proxy settings."),
                new ActionButtonContainer(
                    new OpenModalButtonLink(ProxyConfigurationPage.BuildUrl(), "Edit Proxy Settings") { RefreshOnClose = true }
                )
            );

            // As an AJAX method, it writes the markup directly to the response instead of
            // returning a control.
            control.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
        }

        /// <summary>
        /// The AJAX call is its own request, so it opens a fresh database context instead of using
        /// the page's context, which is already disposed.
        /// </summary>
        [AjaxMethod]
        private static async Task GetActiveReleases(HttpContext context)
        {
            try
            {
                using (var db = new Context())
                {
                    var control = await BuildMasterOverviewPage.CreateActiveReleasesContents(db);
                    control.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the database or while rendering, becomes an error box in the
                // response instead of a failed AJAX call.
                InfoBox.Error("Error: " + ex.Message).WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
            }
        }

        /// <summary>
        /// On success, the rendered news HTML is cached for 60 minutes with no sliding expiration,
        /// which lets later page loads embed it without an AJAX round trip.
        /// </summary>
        [AjaxMethod]
        private static async Task GetLatestNewsAsync(HttpContext context)
        {
            try
            {
                var control = await CreateLatestNewsControlFromRssAsync();
                var text = control.ToString();
                context.Cache.Add(typeof(BuildMasterOverviewPage).FullName + "::RssContent", text, null, DateTime.UtcNow.AddMinutes(60), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                context.Response.Write(text);
            }
            catch (Exception ex)
            {
                // Failures are not cached, so the next page load tries the feed again. The warning
                // names the feed URL and the exception message.
                context.Response.Write(InfoBox.Warning("Unable to connect to ", new A(BuildMasterConfig.ServiceUrls.PrivobexNewsRss, BuildMasterConfig.ServiceUrls.PrivobexNewsRss), ": " + ex.Message).ToString());
            }
        }

        [AjaxMethod]
        private static void HideDarkModeMessage()
        {
            // This is per-user configuration, so dismissing the prompt affects only the current
            // user.
            UserConfig.HideDarkModePrompt = true;
        }
        [AjaxMethod]
        private static void ResetOnboarding()
        {
            // Clearing the tutorial name means an existing tutorial application is treated as an
            // ordinary application from now on. Clearing the book and completion flags reopens
            // those steps, and clearing the hide flag shows the checklist again.
            BuildMasterConfig.Onboarding.HideGettingStartedOnHomePage = false;
            BuildMasterConfig.Onboarding.TutorialApplicationName = null;
            BuildMasterConfig.Onboarding.FreeBookModalOpened = false;
            BuildMasterConfig.Onboarding.OnboardingComplete = false;
        }
    }
}
