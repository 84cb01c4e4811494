/*
 * Builds one input control per template variable and reads the entered values back, either as a
 * name-to-value dictionary or as a compact XML string. ForPromotion picks the release template for
 * a build, loads it, and prompts for the variables that template declares for the given stage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.DataModels;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Variables
{
    internal sealed class VariablePrompts : SimplePageControl
    {
        /// <summary>
        /// Keyed case-insensitively, so template variables whose names differ only by case share
        /// one input.
        /// </summary>
        private readonly Dictionary<string, VariableTemplateInput> variableValues = new Dictionary<string, VariableTemplateInput>(System.StringComparer.OrdinalIgnoreCase);

        private VariablePrompts()
        { 
        }

        public VariablePrompts(IEnumerable<TemplateVariable> variables, VariableTemplateContext context)
        {
            foreach (var variable in variables)
            {
                // Only the first variable with a given name gets an input; later duplicates are
                // skipped.
                if (!variableValues.ContainsKey(variable.Name))
                {
                    var input = variable.Type.CreateInput(variable, context);
                    this.Controls.Add(input);
                    variableValues.Add(variable.Name, input);
                }
            }
        }
        
        public Dictionary<string, string> GetVariableValues()
        {
            // Inputs left empty are dropped, so they reach neither the dictionary nor the XML.
            return variableValues.Select(v => new { v.Key, v.Value.Value })
                .Where(k=>!string.IsNullOrEmpty(k.Value))
                .ToDictionary(v => v.Key, v => v.Value);
        }
        public string GetVariablesXml()
        {
            var vars = this.GetVariableValues();
            // With no non-empty values the result is null rather than an empty Variables element.
            if (vars == null || vars.Count == 0)
                return null;

            // E.g. one value Region=east gives <Variables><Variable Name="Region" Value="east"
            // /></Variables> on a single line.
            return new XElement("Variables", vars.Select(v => new XElement("Variable", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value)))).ToString(SaveOptions.DisableFormatting);
        }

        public static VariablePrompts ForPromotion(BuildModel buildModel, string stageName)
        {
            // The template name falls back from the release's template, to the application's
            // configured default, to "Default".
            var templateName = AH.CoalesceString(
                buildModel.ReleaseModel?.Release?.ReleaseTemplate_Name,
                ApplicationConfiguration.TryCreate(buildModel.Build.Application_Id)?.DefaultReleaseTemplateName,
                "Default"
            );

            var templateResult = ReleaseTemplate.LoadFromRaft(buildModel.Build.Application_Id, templateName);
            var template = templateResult.ReleaseTemplate;
            // When no template loads, an empty prompt set is returned; its GetVariablesXml then
            // yields null.
            if (template == null)
            {
                //error
                return new VariablePrompts();
            }
            else
            {
                // Application_Id is read with .Value, so the build must belong to an application
                // here.
                return new VariablePrompts(
                    template.GetDeployVariables(stageName),
                    new VariableTemplateContext(buildModel.Build.Application_Id.Value,buildModel.Build.Release_Id, buildModel.Build.Build_Id, stageName)
                );
            }
        }

        
    }
}
