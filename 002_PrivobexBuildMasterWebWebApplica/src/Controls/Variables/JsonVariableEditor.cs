/*
 * Lets a user edit every variable of one scope as a single JSON object keyed by variable name,
 * then compares the edit with the stored variables. InitializeAsync loads the scope's variables
 * into a JSON code editor; GetVariableDifferences reloads the same scope, parses the editor text,
 * checks each name, and sorts entries into added, updated and deleted sets. The scope properties
 * must be set before InitializeAsync and left unchanged, and InitializeAsync must run before
 * GetVariableDifferences, which reads the editor it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Variables
{
    /// <summary>
    /// Case-insensitive keys mean a JSON name differing from a stored name only by case matches the
    /// same variable.
    /// </summary>
    internal sealed class VariableDictionary : Dictionary<string, VariableValueJsonModel>
    {
        public VariableDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// Result of GetVariableDifferences: new names with their values, changed stored rows with
    /// their new values, and stored rows to delete.
    /// </summary>
    internal sealed class VariableDifferences
    {
        public IDictionary<string, VariableValueJsonModel> Added { get; }
        public IDictionary<Tables.Variables, VariableValueJsonModel> Updated { get; }
        public IList<Tables.Variables> Deleted { get; }

        public VariableDifferences()
        {
            this.Added = new VariableDictionary();
            this.Updated = new Dictionary<Tables.Variables, VariableValueJsonModel>();
            this.Deleted = new List<Tables.Variables>();
        }
    }


    internal sealed class JsonVariableEditor : Div
    {
        private const string DocLink = "<a target=\"_blank\" href=\"http://docs.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";
        private SimpleCodeEditor txtJson;

        public JsonVariableEditor()
        {
        }

        public int? ServerId { get; set; }
        public int? ServerRoleId { get; set; }
        public int? EnvironmentId { get; set; }
        public int? ApplicationId { get; set; }
        public int? ApplicationGroupId { get; set; }
        public int? DeployableId { get; set; }

        public VariableDifferences GetVariableDifferences()
        {
            var result = new VariableDifferences();

            var oldVariables = Data.DB.Context.Default.Variables_GetVariablesForScope(this.EnvironmentId, this.ServerRoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId, this.DeployableId);
            // The JSON is read into VariableDictionary so lookups below by stored name ignore
            // case.
            var newVariables = JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);

            //validation
            foreach (var newVar in newVariables)
            {

                string scopePrefix;
                // The type code picks the sigil used to check the name: M gives %, V gives @,
                // anything else $; e.g. key Servers with type M is checked as %Servers. The parsed
                // result is discarded.
                if (newVar.Value.TypeCode == "M")
                    scopePrefix = "%";
                else if (newVar.Value.TypeCode == "V")
                    scopePrefix = "@";
                else
                    scopePrefix = "$";

                RuntimeVariableName.Parse(scopePrefix + newVar.Key);
            }

            // Each stored variable is matched by name; once handled, its name is removed from
            // newVariables, so only names with no stored counterpart remain afterwards.
            foreach (var oldVar in oldVariables)
            {
                var newVar = newVariables.GetValueOrDefault(oldVar.Variable_Name);
                // A matching entry with a null Value marks the stored variable for deletion.
                if (newVar.Value == null)
                {
                    result.Deleted.Add(oldVar);
                }
                else if (newVar.Value != PrivobexLib.UTF8Encoding.GetString(oldVar.Variable_Value)
                    || (YNIndicator)newVar.Sensitive != oldVar.Sensitive_Indicator
                    || (YNIndicator)newVar.EvaluateVariables != oldVar.EvaluateVariables_Indicator)
                {
                    // Updated when the text differs from the stored bytes decoded as UTF-8, or
                    // when the sensitive or evaluate flag differs after conversion to the Y/N
                    // indicator; unchanged variables go into no set.
                    result.Updated[oldVar] = newVar;
                }


                //remove 
                newVariables.Remove(oldVar.Variable_Name);
            }

            // Only names absent from the stored scope remain here, so each becomes an addition.
            foreach (var newVar in newVariables)
            {
                result.Added[newVar.Key] = newVar.Value;
            }

            return result;
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Same scope query as GetVariableDifferences, so the editor shows exactly the set that
            // will later be compared.
            var variables = (Data.DB.Context.Default.Variables_GetVariablesForScope(this.EnvironmentId, this.ServerRoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId, this.DeployableId))
                .Select(v => new
                {
                    v.Variable_Name,
                    Details = new VariableValueJsonModel(v)
                })
                .ToDictionary(v => v.Variable_Name, v => v.Details);

            // Indented JSON gives each variable its own block for editing; the editor follows the
            // user's dark-mode setting.
            this.txtJson = new SimpleCodeEditor()
            {
                Text = JsonConvert.SerializeObject(variables, Formatting.Indented),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 450,
                DarkMode = Users.UserConfig.DarkMode,
            };

            this.Controls.Add(new Div(this.txtJson));
        }

        /// <summary>
        /// Help text linking to the variables API documentation for the JSON format.
        /// </summary>
        public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink);

    }
}
