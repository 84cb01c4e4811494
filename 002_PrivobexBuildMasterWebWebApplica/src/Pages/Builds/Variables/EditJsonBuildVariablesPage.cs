/*
 * Lets a user edit all variables of one build as a single JSON object and saves only what changed.
 * When the nested editor initializes, it serializes the current variables into an indented JSON
 * code editor. On save, the page asks the editor for the differences between the stored rows and
 * the posted JSON. It then writes additions, updates and deletions in one transaction. Although
 * the query argument is named PackageId, it is passed everywhere as the build id. Any exception
 * while diffing or saving is shown in an error box and leaves the modal open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables
{
    [CanonicalUrl("/variables/edit-build-json")]
    [AlternateUrl("/variables/edit-package-json")]
    [ModalPage(Width = 720, Height = 600)]
    [PageTitle("Edit JSON Build Variables")]
    internal sealed class EditJsonBuildVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int packageId) => HttpArgumentProvider.BuildUrl<EditJsonBuildVariablesPage>(
            SimplePageBase.Arg(nameof(PackageId), packageId)
        );

        [QueryStringArgument]
        public int PackageId { get; set; }

        protected override void CreateChildControls()
        {
            var ctlEditor = new JsonPackageVariableEditor
            {
                PackageId = this.PackageId
            };

            var ctlError = new InfoBox
            {
                Visible = false,
                BoxType = InfoBoxType.Error
            };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // The diff is computed before the transaction opens, so a JSON error stops the
                    // save before any write.
                    var differences = ctlEditor.GetVariableDifferences();
                    using (var context = new DB.Context())
                    {
                        context.BeginTransaction();

                        foreach (var added in differences.Added)
                        {
                            // Values are stored as the UTF-8 bytes of the JSON string.
                            context.Variables_CreateOrUpdateBuildVariable(this.PackageId, added.Key, added.Value.TypeCode, UTF8Encoding.GetBytes(added.Value.Value), added.Value.Sensitive, false);
                        }

                        foreach (var updated in differences.Updated)
                        {
                            context.Variables_CreateOrUpdateBuildVariable(this.PackageId, updated.Key.Variable_Name, updated.Value.TypeCode, UTF8Encoding.GetBytes(updated.Value.Value), updated.Value.Sensitive, false);
                        }

                        foreach (var deleted in differences.Deleted)
                        {
                            // Deletes run after the upserts, all inside the same transaction.
                            context.Variables_DeleteBuildVariable(this.PackageId, deleted.Variable_Name);
                        }

                        context.CommitTransaction();
                    }

                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // The error box starts hidden and is made visible only here; the modal stays
                    // open so the user can correct the JSON.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error saving the variables JSON: " + ex.Message));
                }
            });

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Variable JSON:", ctlEditor) { HelpText = JsonVariableEditor.HelpText },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        public void ValidatePrivileges()
        {
            // PackageId is treated as a build id here. An unknown id is refused with the same
            // EditBuild denial as a missing privilege.
            var build = DB.Builds_GetBuildById(this.PackageId);
            if (build == null)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.EditBuild, WebUserContext.UserInfo.Name);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.EditBuild, null, build.Application_Id, null, null);
        }

        private sealed class JsonPackageVariableEditor : Div
        {
            private const string DocLink = "<a target=\"_blank\" href=\"http://vendor.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";

            /// <summary>
            /// Created in InitializeAsync, so GetVariableDifferences depends on initialization
            /// having run first.
            /// </summary>
            private SimpleCodeEditor txtJson;

            public int? PackageId { get; set; }

            /// <summary>
            /// Each stored variable is looked up by name in the parsed dictionary. A null Value
            /// sends it to Deleted. A value differing from its UTF-8 decoded bytes, or a changed
            /// sensitive flag, sends it to Updated. It is then removed from the dictionary so that
            /// whatever remains afterwards is new. Example: stored A=1, B=2 and C=3, with JSON
            /// giving A=1, B=5, C with a null value and D=4. This yields A unchanged, B updated, C
            /// deleted and D added.
            /// </summary>
            public PackageVariableDifferences GetVariableDifferences()
            {
                var differences = new PackageVariableDifferences();
                var currentVariables = DB.Variables_GetBuildVariables(this.PackageId);
                // Parsing errors from malformed JSON propagate to the save handler, which shows
                // their message.
                var newVariables = JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);

                foreach (var current in currentVariables)
                {
                    var modified = newVariables.GetValueOrDefault(current.Variable_Name);
                    if (modified.Value == null)
                    {
                        differences.Deleted.Add(current);
                    }
                    else if (modified.Value != UTF8Encoding.GetString(current.Variable_Value) || modified.Sensitive != current.Sensitive_Indicator)
                    {
                        differences.Updated[current] = modified;
                    }

                    newVariables.Remove(current.Variable_Name);
                }

                foreach (var added in newVariables)
                {
                    differences.Added[added.Key] = added.Value;
                }

                return differences;
            }

            protected override async Task InitializeAsync()
            {
                await base.InitializeAsync();

                // Keyed by stored name, so the JSON object has one property per variable.
                var currentVariables = DB.Variables_GetBuildVariables(this.PackageId)
                    .ToDictionary(v => v.Variable_Name, v => new VariableValueJsonModel(v));

                this.txtJson = new SimpleCodeEditor
                {
                    Text = JsonConvert.SerializeObject(currentVariables, Formatting.Indented),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 450,
                    DarkMode = UserConfig.DarkMode
                };

                this.Controls.Add(new Div(this.txtJson));
            }

            public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink);
        }

        /// <summary>
        /// Updated maps each stored row to its new value so the save loop can take the variable
        /// name from the row.
        /// </summary>
        private sealed class PackageVariableDifferences
        {
            public PackageVariableDifferences()
            {
                this.Added = new VariableDictionary();
                this.Updated = new Dictionary<BuildVariables, VariableValueJsonModel>();
                this.Deleted = new List<BuildVariables>();
            }

            public IDictionary<string, VariableValueJsonModel> Added { get; }
            public IDictionary<BuildVariables, VariableValueJsonModel> Updated { get; }
            public IList<BuildVariables> Deleted { get; }
        }
    }
}
