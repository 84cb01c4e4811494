/*
 * A modal page that either deactivates or purges the applications chosen in a tag box; the
 * Deactivate query flag picks which. Deactivation runs in the request, once for each selected
 * name, and then closes the modal. Purging passes the names to the nested
 * PurgeApplicationStatusPage, which works through them on a background task, and the browser is
 * redirected to that page. The status page reads static state that every request shares: a task
 * reference that stops a second purge from starting while one is set, and a list of
 * per-application status tuples that its Ajax renderer refreshes with RefreshInterval 1000.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [CanonicalUrl("/purge-application")]
    [SecuredTaskRequired(BuildMasterSecuredTask.DeleteApplications)]
    [ModalPage]
    internal sealed class PurgeApplicationPage : BuildMasterSimplePage
    {
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [YNQueryStringArgument(IsOptional = true)]
        public bool Deactivate { get; set; }

        /// <summary>
        /// The deactivate link in the warning box uses BuildUrl(ApplicationId, true) to reopen this
        /// page in deactivate mode for the same application.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default(ApplicationId), bool deactivate = false)
        {
            return BuildUrlBase<PurgeApplicationPage>(Arg("ApplicationId", applicationId), Arg("Deactivate", deactivate));
        }

        protected override void CreateChildControls()
        {
            var actionName = this.Deactivate ? "Deactivate" : "Purge";

            this.Title = actionName + " Applications";

            // The cache is invalidated before reading so the tag box is filled from fresh
            // application data.
            ApplicationCache.Invalidate();
            var ddlApplications = new TagTextBox2(
                from a in ApplicationCache.GetApplications(true)
                select a.Application_Name
            );

            // A non-global id puts that application's name in the box already selected.
            if (!this.ApplicationId.IsGlobal)
            {
                ddlApplications.SelectedTags.Add(this.ApplicationId.Name);
            }

            var btnPurge = new PostBackButtonLink(actionName + " Applications", () =>
            {
                if (Deactivate)
                {
                    foreach (var appName in ddlApplications.SelectedTags)
                    {
                        // A name is turned back into an ApplicationId for each call. Nothing is
                        // caught here, so an exception stops the loop, and the applications
                        // already handled stay deactivated.
                        DB.Applications_DeactivateApplication(new ApplicationId(appName));
                    }

                    this.CloseModalWindow();
                }
                else
                {
                    // Purge returns at once. If a purge task is already set, the new selection is
                    // ignored, and the redirect shows the status of the purge that is still
                    // running.
                    PurgeApplicationStatusPage.Purge(ddlApplications.SelectedTags.Select(n => new ApplicationId(n)).ToArray());
                    this.Context.Response.Redirect(PurgeApplicationStatusPage.BuildUrl());
                }
            })
            {
                Class = "button solid orange"
            };

            // The warning only shows in purge mode and the note only in deactivate mode.
            this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning,
                        "Purging an application is permanent and cannot be undone. Consider ",
                        new A(BackupApplicationsPage.BuildUrl(this.ApplicationId), "backing-up your applications"),
                        " first or ",
                        new A(BuildUrl(this.ApplicationId, true), "de-activating"),
                        " instead."
                    )
                    { Visible = !Deactivate },
                    new InfoBox(InfoBoxType.Note, new P("Deactivating an application will cancel all of its releases, deactivate automatic builds, and remove it ",
                        "from navigation and other menus throughout BuildMaster, keeping historical data for the application. "))
                    { Visible = Deactivate },
                    new SlimFormField("Applications to " + actionName + ":", ddlApplications),
                    new ActionButtonContainer(btnPurge, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Private and nested, so it is reached only through the URL and the Purge call from the
        /// outer page.
        /// </summary>
        [ModalPage]
        [PageTitle("Purge Application")]
        [CanonicalUrl("/purge-application-status")]
        private sealed class PurgeApplicationStatusPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            /// <summary>
            /// Static, so it is shared by every request in the process. It is non-null from the
            /// moment a purge starts until that purge's task ends.
            /// </summary>
            private static System.Threading.Tasks.Task updateTask;
            /// <summary>
            /// Each tuple is (application id, name, state, message). The message is "" while the
            /// state is Working, null on Success, and the exception text on Error. Entries are
            /// replaced as a whole, never changed in place.
            /// </summary>
            private static System.Collections.Generic.List<(int, string, InfoBlockType, string)> purgingStatus;

            internal static void Purge(ApplicationId[] selectedApplicationIds)
            {
                // While a purge is running, a new request starts nothing and its selection is
                // dropped.
                if (updateTask != null)
                {
                    return;
                }

                updateTask = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Built inside the task, so until the task runs the status page may still show
                    // the previous list, or no list at all.
                    purgingStatus = selectedApplicationIds.Select(s => (s.Id, s.Name, InfoBlockType.Working, "")).ToList();

                    for (int i = 0; i < purgingStatus.Count; i++)
                    {
                        var selectedApplicationId = purgingStatus[i].Item1;
                        var name = purgingStatus[i].Item2;
                        try
                        {
                            // Each application gets its own context, with Timeout 1000, and its
                            // own try block, so a failure is recorded as Error and the loop moves
                            // on to the next one.
                            using (var db = new DB.Context { Timeout = 1000 })
                            {
                                await db.Applications_PurgeApplicationDataAsync(selectedApplicationId);
                                purgingStatus[i] = (selectedApplicationId, name, InfoBlockType.Success, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            purgingStatus[i] = (selectedApplicationId, name, InfoBlockType.Error, ex.Message);
                        }
                    }

                    // After every application is handled, the cache is cleared and the task
                    // reference is released so a later purge can start. purgingStatus is kept, so
                    // the final results can still be viewed.
                    ApplicationCache.Invalidate();
                    updateTask = null;
                });
            }

            public static string BuildUrl()
            {
                return BuildUrlBase<PurgeApplicationStatusPage>();
            }

            protected override void CreateChildControls()
            {
                var content = new SimplePageControl(new H2("Purging applications..."));

                // The shared reference is copied to a local, and then the list is snapshotted with
                // ToArray, because the background task keeps replacing entries while this loop
                // runs.
                var status = purgingStatus;
                if (status != null)
                {
                    foreach (var item in status.ToArray())
                    {
                        // For an application named "Web" the text is "Purging Web..." while
                        // working, "Error purging Web: " plus the message on error, and "Web
                        // Purged" otherwise.
                        var infoBlock = new InfoBlock(
                            (item.Item3 == InfoBlockType.Working ? "Purging " + item.Item2 + "..." : 
                                (item.Item3 == InfoBlockType.Error ? "Error purging " + item.Item2 + ": " + item.Item4 : 
                                    item.Item2 + " Purged"))
                        ) { BlockType = item.Item3, Solid = false };
                        content.Controls.Add(new Div(infoBlock));
                    }
                }

                this.MainContent.Add(
                    new AjaxContentRenderer(content) { RefreshInterval = 1000 },

                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
                // Intentionally validate no rights here so that all users can view this page.
            }
        }
    }
}
