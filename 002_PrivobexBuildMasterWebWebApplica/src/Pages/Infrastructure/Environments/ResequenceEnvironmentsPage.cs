/*
 * Page where the user reorders environments and changes their parents in a browser tree, then
 * saves the whole ordering at once. Rendering turns the environment tree into EnvironmentData for
 * a Knockout entry point, which also receives the hidden field's id. On post back, the save button
 * reads that form field as a JSON array of PostData. In one transaction it writes each
 * environment's parent and a display order that counts up from 1 in posted order. Success
 * redirects to the overview; any exception shows its message in the error box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Environments;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Layout = Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments
{
    [CanonicalUrl("/administration/environments/resequence")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSystemInfrastructure)]
    [PageTitle("Environments")]
    internal sealed class ResequenceEnvironmentsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Form field name shared by the client script's arguments and Deserialize; both must use
        /// the same value.
        /// </summary>
        private const string hiddenFieldId = "environment-tree-data";

        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ResequenceEnvironmentsPage>();
        }

        protected override void CreateChildControls()
        {
            var ctlError = new InfoBox(new P("There was an error resequencing the environments:")) { Visible = false, BoxType = InfoBoxType.Error };
            var saveButton = new PostBackButtonLink("Save Environments", () =>
            {
                try
                {
                    var data = this.Deserialize();

                    using (var context = new DB.Context())
                    {
                        context.BeginTransaction();

                        // Example: posting entries with ids 7, null, 3 gives environment 7 order 1
                        // and environment 3 order 2. The null entry is skipped and uses up no
                        // number.
                        int displayOrder = 1;
                        foreach (var envData in data)
                        {
                            // Entries without an id get no write.
                            if (envData.id is int id)
                            {
                                // Only the parent and display order are supplied; the name and the
                                // second argument are null.
                                context.Environments_CreateOrUpdateEnvironment(
                                    null,
                                    null,
                                    envData.parentId,
                                    displayOrder++,
                                    id
                                );
                            }
                        }
                        // Commit happens only after every entry is written. An exception before
                        // this point skips the commit and leaves the save to the catch block.
                        context.CommitTransaction();

                        // The redirect is issued only after the commit succeeds.
                        this.RedirectAndCompleteRequest(EnvironmentOverviewPage.BuildUrl());
                    }
                }
                catch (Exception ex)
                {
                    // The exception text goes under the error box's fixed heading paragraph.
                    ctlError.Controls.Add(new P(ex.Message));
                    ctlError.Visible = true;
                }
            });

            // The tree is rebuilt on every request, including the post back.
            var tree = EnvironmentTree.Create();

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "Environments", EnvironmentOverviewPage.BuildUrl() },
                    "Resequence Environments"
                },
                new Layout.ContentContainer(
                    InfoBox.Info(new P("Resequencing or changing environment hierarchies may affect user permissions. Use caution when resequencing environments.")),
                    ctlError,
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ResequenceEnvironmentsPage.Init",
                        InputArguments = new
                        {
                            Data = new EnvironmentData(tree.Root),
                            HiddenFieldId = hiddenFieldId
                        },
                        AdditionalDependencies =
                        {
                            PrivobexLibWebCR.ah_kodragdrop
                        }
                    },
                    new Layout.ActionButtonContainer(saveButton)
                )
            );
        }

        /// <summary>
        /// Throws InvalidOperationException when the field is missing or empty; the save handler
        /// catches it and shows the message.
        /// </summary>
        private PostData[] Deserialize()
        {
            var j = this.Context.Request.Form[hiddenFieldId];
            if (string.IsNullOrEmpty(j))
                throw new InvalidOperationException("No form data was POSTed for name: " + hiddenFieldId);

            return JsonConvert.DeserializeObject<PostData[]>(j);
        }

        /// <summary>
        /// Tree shape sent to the client script; lower-case property names serialize as they are. A
        /// node without an environment has a null id and the name "ROOT". children is a lazy Select
        /// that runs during serialization.
        /// </summary>
        private sealed class EnvironmentData
        {
            public int? id { get; set; }
            public string name { get; set; }
            public IEnumerable<EnvironmentData> children { get; set; }

            public EnvironmentData(EnvironmentTreeNode node)
            {
                this.id = node.Environment?.Environment_Id;
                this.name = node.Environment?.Environment_Name ?? "ROOT";
                this.children = node.Children.Select(c => new EnvironmentData(c));
            }
        }

        /// <summary>
        /// One posted entry: an environment id and the parent id to store for it.
        /// </summary>
        private sealed class PostData
        {
            public int? id { get; set; }
            public int? parentId { get; set; }
        }

        /// <summary>
        /// Adds the page's own stylesheet and script, the latter holding the
        /// ResequenceEnvironmentsPage.Init entry point named above.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/infrastructure/environments/resequenceenvironmentspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/infrastructure/environments/resequenceenvironmentspage.cs.js"));
        }
    }
}
