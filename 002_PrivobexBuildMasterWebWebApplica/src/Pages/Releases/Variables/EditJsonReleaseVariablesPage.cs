/*
 * Shows a release's variables as indented JSON in a code editor inside a modal page, and on save
 * writes only what changed back to the database. JsonReleaseVariableEditor serializes the stored
 * variables when it initializes. Its GetVariableDifferences method later compares the edited text
 * with a fresh read of the stored variables and sorts the result into the added, updated and
 * deleted collections of ReleaseVariableDifferences. The save callback applies those three sets
 * through one database context inside a transaction, then closes the modal, or shows the exception
 * message in an error box. Access needs manage rights on the release, plus restricted-variable
 * rights when the release template restricts variables.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Tables = Privobex.BuildMaster.Data.Tables;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout; 

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    using Infrastructure = Privobex.BuildMaster.Infrastructure;

    [ModalPage(Width = 720, Height = 600)]
    [CanonicalUrl("/variables/edit-release-json")]
    [PageTitle("Edit JSON Release Variables")]
    internal sealed class EditJsonReleaseVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The release id travels as a query string argument that binds to ReleaseId when the page
        /// loads.
        /// </summary>
        public static string BuildUrl(int releaseId) => HttpArgumentProvider.BuildUrl<EditJsonReleaseVariablesPage>(Arg("ReleaseId", releaseId));

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        protected override void CreateChildControls()
        {
            // The editor reads ReleaseId during its own initialization, so it has to be set here
            // when the editor is created.
            var ctlEditor = new JsonReleaseVariableEditor { ReleaseId = this.ReleaseId };
            // Hidden until a save fails; the catch block below makes it visible and fills in the
            // message.
            var ctlError = new InfoBox { Visible = false, BoxType = InfoBoxType.Error };

            var ctlSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // The differences are computed before the context opens, so invalid JSON
                    // throws into the catch below before any database call is made.
                    var vars = ctlEditor.GetVariableDifferences();
                    using (var context = new Data.DB.Context())
                    {
                        // Creates, updates and deletes share one transaction, and
                        // CommitTransaction is reached only if none of the calls throws.
                        context.BeginTransaction();
                        foreach (var kvp in vars.Added)
                        {
                            // Both new and changed variables go through create-or-update, and the
                            // JSON string value is stored as its UTF-8 bytes.
                            context.Variables_CreateOrUpdateReleaseVariable
                            (
                                ReleaseId: this.ReleaseId,
                                VariableName: kvp.Key,
                                VariableTypeCode: kvp.Value.TypeCode,
                                Value: PrivobexLib.UTF8Encoding.GetBytes(kvp.Value.Value),
                                Sensitive: kvp.Value.Sensitive
                            );
                        }
                        foreach (var kvp in vars.Updated)
                        {
                            // Updated entries are keyed by the stored row, so the variable name
                            // comes from that row rather than from the JSON.
                            context.Variables_CreateOrUpdateReleaseVariable
                            (
                                ReleaseId: this.ReleaseId,
                                VariableName: kvp.Key.Variable_Name,
                                VariableTypeCode: kvp.Value.TypeCode,
                                Value: PrivobexLib.UTF8Encoding.GetBytes(kvp.Value.Value),
                                Sensitive: kvp.Value.Sensitive
                            );
                        }
                        foreach (var v in vars.Deleted)
                        {
                            context.Variables_DeleteReleaseVariable(this.ReleaseId, v.Variable_Name);
                        }
                        context.CommitTransaction();
                    }
                    // Reached only after the commit; a failure leaves the modal open with the
                    // error shown.
                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new SimpleHtml.P("There was an error saving the variables JSON: " + ex.Message));
                }
            });

            this.MainContent.Add
            (
                ctlError,
                new SlimFormField("Variable JSON:", ctlEditor) { HelpText = JsonVariableEditor.HelpText },
                new ActionButtonContainer(ctlSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Manage rights on the release are required in every case. The restricted-variable check
        /// applies only when the release has a template with RestrictVariables set, and a release
        /// with no template counts as unrestricted.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var release = new DataModels.ReleaseModel(this.ReleaseId);
            if (!release.CanManage)
                throw new Privobex.Security.SecuredTaskDeniedException(Privobex.Security.BuildMasterSecuredTask.Releases_Manage, WebUserContext.UserInfo.Name);

            if (release.ReleaseTemplate?.RestrictVariables ?? false)
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.VariableManagement_EditRestricted, applicationId: release.ApplicationModel.ApplicationId);
        }

        private sealed class JsonReleaseVariableEditor : SimpleHtml.Div
        {
            private const string DocLink = "<a target=\"_blank\" href=\"http://vendor.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";
            private SimpleCodeEditor txtJson;

            public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink);
            
            public int? ReleaseId { get; set; }

            /// <summary>
            /// Example: stored A="1" and B="2", edited JSON gives A a null value, B="3" and C="x".
            /// A lands in Deleted, B in Updated, and C in Added. An entry whose text and
            /// sensitivity both match the stored row is left out of all three sets.
            /// </summary>
            public ReleaseVariableDifferences GetVariableDifferences()
            {
                var diff = new ReleaseVariableDifferences();
                var varsDb = Variables_GetReleaseVariables(this.ReleaseId);
                // The parsed dictionary is changed by the loop below, which removes each stored
                // name so that only new names remain in it.
                var variables = Newtonsoft.Json.JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);

                foreach (var v in varsDb)
                {
                    var val = variables.GetValueOrDefault(v.Variable_Name);
                    if (val.Value == null)
                    {
                        diff.Deleted.Add(v);
                    }
                    else if (val.Value != PrivobexLib.UTF8Encoding.GetString(v.Variable_Value) || val.Sensitive != v.Sensitive_Indicator)
                    {
                        // Only the value text, decoded as UTF-8, and the sensitivity flag are
                        // compared; the type code is not part of this check.
                        diff.Updated[v] = val;
                    }

                    // Removed whether the variable was unchanged, updated or deleted, so the loop
                    // after this one adds only names with no stored row.
                    variables.Remove(v.Variable_Name);
                }

                foreach (var val in variables)
                    diff.Added[val.Key] = val.Value;

                return diff;
            }

            /// <summary>
            /// txtJson is assigned only here, so GetVariableDifferences depends on this having run
            /// first.
            /// </summary>
            protected override async Task InitializeAsync()
            {
                await base.InitializeAsync();

                // ToDictionary throws if two stored variables share a name.
                var variables = Variables_GetReleaseVariables(this.ReleaseId)
                    .ToDictionary(v => v.Variable_Name, v => new Infrastructure.VariableValueJsonModel(v));
                this.txtJson = new SimpleCodeEditor
                {
                    Text = Newtonsoft.Json.JsonConvert.SerializeObject(variables, Newtonsoft.Json.Formatting.Indented),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 450,
                    DarkMode = BuildMaster.Users.UserConfig.DarkMode
                };

                this.Controls.Add(new SimpleHtml.Div(txtJson));
            }
        }

        /// <summary>
        /// Starts with three empty collections that GetVariableDifferences fills and the save
        /// callback reads.
        /// </summary>
        private sealed class ReleaseVariableDifferences
        {
            public ReleaseVariableDifferences()
            {
                this.Added = new VariableDictionary();
                this.Updated = new Dictionary<Tables.ReleaseVariables, Infrastructure.VariableValueJsonModel>();
                this.Deleted = new List<Tables.ReleaseVariables>();
            }

            public IDictionary<string, Infrastructure.VariableValueJsonModel> Added { get; }
            public IDictionary<Tables.ReleaseVariables, Infrastructure.VariableValueJsonModel> Updated { get; }
            public IList<Tables.ReleaseVariables> Deleted { get; }
        }
    }
}
