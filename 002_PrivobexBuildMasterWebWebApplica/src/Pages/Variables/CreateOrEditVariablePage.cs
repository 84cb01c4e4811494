/*
 * Renders a modal dialog for creating or editing a variable that can be scoped by environment,
 * server role, server, application group, application and deployable. On render, the page loads
 * the stored row for VariableId, or builds scope ids from the query string when no row is loaded.
 * It passes that data and lookup lists to a Knockout client script. The script writes its edited
 * state as JSON into a hidden form field. On Save, the postback handler deserializes that JSON,
 * checks manage permissions against the posted scope, parses the name and value, and writes the
 * variable, then closes the modal or records an error for the script. VariableJsonData is the JSON
 * shape in both directions and also serves as the permission context.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Data;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Variables
{
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/variables/edit")]
    internal sealed class CreateOrEditVariablePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The script receives this name as hiddenFieldName and the save handler reads the same key
        /// from Request.Form, so both sides must agree on it.
        /// </summary>
        private const string HiddenFieldName = "ctlJsonResult";
        /// <summary>
        /// Lazy, so the database lookup runs at most once and ValidatePrivileges and
        /// CreateChildControls read the same row.
        /// </summary>
        private readonly Lazy<Privobex.BuildMaster.Data.Tables.Variables> variable;

        public CreateOrEditVariablePage()
        {
            // Evaluation is deferred because query-string properties such as VariableId can only
            // be set after the constructor has run.
            this.variable = new Lazy<Privobex.BuildMaster.Data.Tables.Variables>(() => DB.Variables_GetVariable(this.VariableId));
        }


        /// <summary>
        /// Opens the dialog in edit mode for an existing variable.
        /// </summary>
        public static string BuildUrl(int variableId) => HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg("VariableId", variableId));
        /// <summary>
        /// Copies only the six scope ids from the context; none of its other values reach the URL.
        /// </summary>
        public static string BuildUrl(IBuildMasterContext context) => BuildUrl(context.EnvironmentId, context.ServerRoleId, context.ServerId, context.ApplicationGroupId, context.ApplicationId, context.DeployableId);
        /// <summary>
        /// Opens the dialog for a new variable with its name pre-filled from DefaultVariableName.
        /// </summary>
        public static string BuildUrl(string defaultVariableName, int? applicationId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg("DefaultVariableName", defaultVariableName), Arg("ApplicationId", applicationId));
        /// <summary>
        /// Each id is passed as a query-string argument that binds back to the matching optional
        /// property below.
        /// </summary>
        public static string BuildUrl(
              int? environmentId = null,
              int? serverRoleId = null,
              int? serverId = null,
              int? applicationGroupId = null,
              int? applicationId = null,
              int? deployableId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(
                Arg("EnvironmentId", environmentId),
                Arg("ServerRoleId", serverRoleId),
                Arg("ServerId", serverId),
                Arg("ApplicationGroupId", applicationGroupId),
                Arg("ApplicationId", applicationId),
                Arg("DeployableId", deployableId)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string DefaultVariableName { get; set; }

        protected override void CreateChildControls()
        {
            // With no VariableId the dialog is in create mode, so the title reads "Create
            // Variable"; otherwise it reads "Edit Variable".
            this.Title = ((!this.VariableId.HasValue) ? "Create" : "Edit") + " Variable";

            // The save handler sets this variable and the GetInputArguments lambda reads it, which
            // is how a failed save's message reaches the script.
            string error = null;

            var saveButton = new PostBackButtonLink("Save Variable", () =>
            {
                try
                {
                    // If the field is missing, the JSON is null and deserializing it throws, which
                    // lands in the catch below.
                    var jsonResult = this.Context.Request.Form[HiddenFieldName];

                    var data = JsonConvert.DeserializeObject<VariableJsonData>(jsonResult);

                    // Permissions are checked again against the posted ids, because the client may
                    // change the scope after ValidatePrivileges ran on the loaded values.
                    Util.Variables.ValidateManagePermissions(data);

                    // A null value is treated as an empty string, so a variable with an empty
                    // value can still be saved.
                    var result = Util.Variables.ExtractVariableData(data.name, data.value ?? "");
                    DB.Variables_CreateOrUpdateVariable(result.Name.Name, result.VariableTypeCode, result.Value, data.environmentId, data.roleId, data.serverId, data.applicationGroupId, data.applicationId, data.deployableId, (YNIndicator)data.sensitive, (YNIndicator)data.evaluateVariables, this.VariableId);

                    // This line runs only when nothing above threw, so on an error the modal stays
                    // open and shows the message.
                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept; it is passed to the script as error.
                    error = "There was an error saving the variable: " + ex.Message;
                }
            });

            // A loaded row wins over query-string scope. Get returns null when no row exists,
            // which selects FromPageArguments. DefaultVariableName fills the name only when it is
            // still empty.
            var jsonVariable = VariableJsonData.Get(this.variable.Value) ?? VariableJsonData.FromPageArguments(this);
            if (string.IsNullOrEmpty(jsonVariable.name))
                jsonVariable.name = this.DefaultVariableName;

            // notInitialized is true unless exactly one scope id is set. No ids gives 0, so it is
            // true. EnvironmentId alone gives 1, so it is false. EnvironmentId plus ServerId gives
            // 2, so it is true. Each lookup list reaches the script as id/name objects.
            var container = new KnockoutContainer(this)
            {
                EntryPoint = "CreateOrEditVariablePage.Init",
                GetInputArguments = (c) => new
                {
                    variable = jsonVariable,
                    environments = DB.Environments_GetEnvironments().Select(e => new NameIdPair(e.Environment_Id, e.Environment_Name)),
                    roles = DB.ServerRoles_GetServerRoles().Select(r => new NameIdPair(r.ServerRole_Id, r.ServerRole_Name)),
                    servers = DB.Servers_GetServers().Select(s => new NameIdPair(s.Server_Id, s.Server_Name)),
                    groups = DB.ApplicationGroups_GetApplicationGroups().Select(g => new NameIdPair(g.ApplicationGroup_Id, g.ApplicationGroup_Name)),
                    applications = DB.Applications_SearchApplications().Select(a => new NameIdPair(a.Application_Id, a.Application_Name)),
                    deployables = DB.Applications_GetDeployables().Select(d => new NameIdPair(d.Deployable_Id, d.Deployable_Name)),
                    hiddenFieldName = HiddenFieldName,
                    notInitialized = (GetScopeCount(jsonVariable) != 1),
                    error = error
                }
            };

            container.AdditionalDependencies.Add(new JavascriptResource("/resources/Scripts/urls.js"));

            this.MainContent.Add(
                container,
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }

        private static string PrefixName(Privobex.BuildMaster.Data.Tables.Variables v)
        {
            if (v == null)
                return null;

            if (v.ValueType_Code == "S")
                return "$" + v.Variable_Name;

            if (v.ValueType_Code == "V")
                return "@" + v.Variable_Name;

            if (v.ValueType_Code == "M")
                return "%" + v.Variable_Name;

            return v.Variable_Name;
        }

        private static int GetScopeCount(VariableJsonData data)
        {
            int?[] ids = { data.environmentId, data.roleId, data.serverId, data.applicationGroupId, data.applicationId, data.deployableId };
            // Counts how many of the six scope ids are non-null, giving 0 to 6. For example,
            // roleId 3 with applicationId 7 gives 2.
            var count = ids.Where(s => s != null).Select(s => 1).Count();
            return count;
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            var v = this.variable.Value;

            // Each id is taken from the stored variable when one was loaded, and from the
            // query string only when no row exists. A loaded variable's scope therefore cannot be
            // overridden by the URL.
            var environmentId = v != null ? v.Environment_Id : this.EnvironmentId;
            var roleId = v != null ? v.ServerRole_Id : this.ServerRoleId;
            var serverId = v != null ? v.Server_Id : this.ServerId;
            var groupId = v != null ? v.ApplicationGroup_Id : this.ApplicationGroupId;
            var appId = v != null ? v.Application_Id : this.ApplicationId;
            var depId = v != null ? v.Deployable_Id : this.DeployableId;

            // The context is built from the six resolved ids, and its remaining constructor
            // arguments are passed as null.
            Util.Variables.ValidateManagePermissions(
                new SimpleBuildMasterContext(
                    groupId,
                    appId,
                    depId,
                    null,
                    environmentId,
                    serverId,
                    null,
                    roleId,
                    null,
                    null
                )
            );
        }
        /// <summary>
        /// Adds the stylesheet and script that sit beside this page, which define the client entry
        /// point CreateOrEditVariablePage.Init.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/variables/createoreditvariablepage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/variables/createoreditvariablepage.cs.js"));
        }

        /// <summary>
        /// The lower-case property names are the JSON keys the script reads and writes.
        /// Implementing IBuildMasterContext lets the deserialized object go straight to
        /// ValidateManagePermissions on save.
        /// </summary>
        private sealed class VariableJsonData : IBuildMasterContext
        {
            /// <summary>
            /// A null row yields null so the caller can fall back with the ?? operator.
            /// </summary>
            public static VariableJsonData Get(Privobex.BuildMaster.Data.Tables.Variables data)
            {
                if (data == null)
                    return null;

                var variable = new BuildMasterVariable(data);

                return new VariableJsonData(variable);
            }
            /// <summary>
            /// Only scope ids are set here, so name and value start null and both flags start
            /// false.
            /// </summary>
            public static VariableJsonData FromPageArguments(CreateOrEditVariablePage page)
            {
                VariableJsonData data = new VariableJsonData
                {
                    environmentId = page.EnvironmentId,
                    roleId = page.ServerRoleId,
                    serverId = page.ServerId,
                    applicationGroupId = page.ApplicationGroupId,
                    applicationId = page.ApplicationId,
                    deployableId = page.DeployableId
                };

                return data;
            }

            /// <summary>
            /// The parameterless constructor is needed by the object initializer in
            /// FromPageArguments and by JsonConvert when deserializing the posted form value.
            /// </summary>
            public VariableJsonData() { }
            public VariableJsonData(BuildMasterVariable variable)
            {
                this.sensitive = variable.Sensitive;
                this.evaluateVariables = variable.EvaluateVariables;
                this.name = variable.Name.Name;

                this.environmentId = variable.EnvironmentId;
                this.roleId = variable.ServerRoleId;
                this.serverId = variable.ServerId;
                this.applicationGroupId = variable.ApplicationGroupId;
                this.applicationId = variable.ApplicationId;
                this.deployableId = variable.DeployableId;

                // Uses UnprocessedValue, the value as stored on the variable, rather than any
                // processed form of it.
                this.value = variable.UnprocessedValue;
            }

            public bool sensitive { get; set; }
            public bool evaluateVariables { get; set; }
            public string type { get; set; }
            public string name { get; set; }
            public int? environmentId { get; set; }
            public int? roleId { get; set; }
            public int? serverId { get; set; }
            public int? applicationGroupId { get; set; }
            public int? applicationId { get; set; }
            public int? deployableId { get; set; }
            public string value { get; set; }

            /// <summary>
            /// Maps the lower-case properties onto the interface names; roleId backs ServerRoleId.
            /// </summary>
            int? IBuildMasterContext.ApplicationGroupId => this.applicationGroupId;
            int? IBuildMasterContext.ApplicationId => this.applicationId;
            int? IBuildMasterContext.DeployableId => this.deployableId;
            int? IVariableFunctionContext.EnvironmentId => this.environmentId;
            int? IVariableFunctionContext.ServerId => this.serverId;
            int? IVariableFunctionContext.ServerRoleId => this.roleId;
            /// <summary>
            /// Members unrelated to variable scope return null or a default token, so the
            /// permission check sees only the six scope ids.
            /// </summary>
            int? IVariableFunctionContext.ExecutionId => null;
            int? IBuildMasterContext.PromotionId => null;
            int? IVariableFunctionContext.ProjectId => null;
            System.Threading.CancellationToken IVariableFunctionContext.CancellationToken => default(System.Threading.CancellationToken);
            int? IBuildMasterContext.BuildId => null;
            int? IBuildMasterContext.ReleaseId => null;
            RaftItemId IBuildMasterContext.PipelineId => null;
            string IBuildMasterContext.PipelineStageName => null;
        }
        /// <summary>
        /// Serialized as lower-case id and name for the script's selection lists.
        /// </summary>
        private sealed class NameIdPair
        {
            public NameIdPair(int id, string name)
            {
                this.id = id;
                this.name = name;
            }

            public int id { get; }
            public string name { get; }
        }
    }
}
