/*
 * Renders a modal form that creates an empty script, module or deployment plan in a raft. Query
 * arguments choose the item kind and, for scripts only, a file extension. CreateChildControls
 * checks that combination, builds the title, a raft picker and a validated name box, and wires a
 * post-back button. On click, the button builds a raft item id from the chosen raft, the
 * application, the kind and the entered name, writes the content and closes the modal.
 * ValidatePrivileges checks edit rights separately from building the form.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [CanonicalUrl("/scripts/create")]
    [ModalPage]
    internal sealed class CreateScriptPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public RaftItemType ItemType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ScriptType { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// ListScriptsPage calls this with ".ps1" or ".sh" for scripts and with no script type for
        /// modules.
        /// </summary>
        public static string BuildUrl(RaftItemType itemType, ApplicationId? applicationId = null, string scriptType = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateScriptPage>(
                Arg(nameof(ItemType), itemType),
                Arg(nameof(ScriptType), scriptType),
                Arg(nameof(ApplicationId), applicationId)
            );
        }

        protected override void CreateChildControls()
        {
            string type = null;
            string name;
            // Scripts accept only ".ps1" and ".sh", and modules and pipelines must have no
            // ScriptType. Any other combination, or any other item type, throws before a single
            // control is built.
            switch (this.ItemType)
            {
                case RaftItemType.Script:
                    if (this.ScriptType == ".ps1")
                        type = "PowerShell";
                    else if (this.ScriptType == ".sh")
                        type = "Shell";
                    else
                        throw new InvalidOperationException($"{this.ScriptType} is an invalid ScriptType");
                    break;
                case RaftItemType.Module:
                case RaftItemType.Pipeline:
                    if (!string.IsNullOrEmpty(this.ScriptType))
                        throw new InvalidOperationException($"{this.ScriptType} is an invalid ScriptType");
                    break;
                default:
                    throw new InvalidOperationException($"{this.ItemType} is an invalid ItemType");
            }
            // The enum name becomes the title noun, except Pipeline, which is shown as "Deployment
            // Plan". For example, Script with ".sh" gives the title "Create Shell Script".
            name = this.ItemType.ToString();
            if (ItemType == RaftItemType.Pipeline)
                name = "Deployment Plan";

            this.Title = "Create " + type + " " + name;

            // Each raft becomes an option whose value is its numeric id as text, which the click
            // handler parses back into a raft id.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));
            // Pipelines are checked against the plan name rule, while scripts and modules are both
            // checked against the module rule.
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = this.ItemType == RaftItemType.Pipeline ? CommonNameValidator.Plan : (Func<string, ValidationResults>)CommonNameValidator.Module
            };
            var btnAdd = new PostBackButtonLink(this.Title,
                () =>
                {
                    // The writer stays empty unless the item is a module, so scripts and plans are
                    // written with empty content.
                    using (var writer = new StringWriter())
                    {
                        if (this.ItemType == RaftItemType.Module)
                        {
                            // A new module starts as a single template named after the entered
                            // name, with no arguments and an empty body, serialized into the
                            // writer.
                            NamedTemplate template = new NamedTemplate(txtName.Value, Enumerable.Empty<TemplateArgumentInfo>(), new ScopedStatementBlock(Enumerable.Empty<Statement>()));
                            template.Write(new ScriptWriter(writer));
                        }
                        // When the parsed selection is null, the item goes into the default raft.
                        int raftId = AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id;
                        // The extension is appended here, so "deploy" entered for a ".ps1" script
                        // is stored as "deploy.ps1". For modules and plans ScriptType is empty and
                        // the name is unchanged. A deployment plan is stored as the plan type that
                        // pipeline targets run, not as a pipeline.
                        var id = new RaftItemId(new RaftId(raftId), this.ApplicationId, this.ItemType == RaftItemType.Pipeline ? RaftItemType.Plan : this.ItemType, txtName.Value + this.ScriptType);
                        RaftItems.WriteItem(id, writer.ToString());
                        this.CloseModalWindow(true);
                    }
                }
            );

            // The raft picker is shown only when more than one raft exists and the application id
            // is global.
            this.MainContent.Add(
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
                new SlimFormField("Name:", txtName),
                new ActionButtonContainer(btnAdd, new CloseModalButtonLink())
            );
        }
        /// <summary>
        /// Access is denied only when Scripts_Edit is missing and either the item is a script or
        /// Plans_Edit is missing too. The thrown exception always names Scripts_Edit, even for a
        /// module or plan that failed both checks.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Scripts require Scripts_Edit; for modules and plans either edit right is enough
            // to open the page.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_Edit, applicationId: this.ApplicationId)
                && (this.ItemType == RaftItemType.Script || !WebUserContext.CanPerformTask(BuildMasterSecuredTask.Plans_Edit, applicationId: this.ApplicationId)))
            {
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Scripts_Edit, WebUserContext.UserInfo?.Name);
            }
        }
    }
}
