/*
 * Renders a modal that renames one raft item, keeping its content and, for modules, renaming the
 * template inside it. The page loads the item first and fails with 404 when it does not exist. The
 * name box validates the new name against a rule for the item type, then checks that it forms a
 * valid raft item id. On click, the handler keeps any script extension, rewrites module text,
 * renames the item in the repository that holds it and commits. ValidatePrivileges checks edit
 * rights per item type.
 */
using System.IO;
using System.Web;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [CanonicalUrl("/scripts/rename")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [PageTitle("Rename Script")]
    internal sealed class RenameScriptPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId { get; set; }

        public static string BuildUrl(RaftItemId scriptId)
        {
            return HttpArgumentProvider.BuildUrl<RenameScriptPage>(
                Arg(nameof(ScriptId), scriptId)
            );
        }

        protected override Privobex.Web.Controls.FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        public int? ApplicationId => this.ScriptId.ApplicationId;

        protected override async Task CreateChildControlsAsync()
        {
            // The existence check runs while the page is built, so an id that does not resolve
            // fails with 404 before any form appears.
            var result = await RaftItems.GetItemAsync(this.ScriptId);
            if (!result.Exists)
                throw new HttpException(404, "Invalid script ID.");

            var txtName = new AhTextInput()
            {
                Required = true,
                ServerValidate = val =>
                {
                    // The result starts as a failure, so an item type other than pipeline, module
                    // or script is always rejected.
                    var vr = new ValidationResults(false, "Unable to validate script name");
                    if (this.ScriptId.ItemType == RaftItemType.Pipeline)
                        vr = CommonNameValidator.Plan(val);
                    else if (this.ScriptId.ItemType == RaftItemType.Module)
                        vr = CommonNameValidator.Module(val);
                    else if (this.ScriptId.ItemType == RaftItemType.Script)
                        vr = CommonNameValidator.Script(val);

                    if (!vr.IsValid)
                        return vr;

                    // For global items, the name is parsed with a "global::" prefix, so "deploy"
                    // is checked as "global::deploy".
                    if (this.ScriptId.ApplicationId.IsGlobal)
                        val = "global::" + val;

                    var id = RaftItemId.TryParse(this.ScriptId.ItemType, this.ScriptId.ApplicationId, val);

                    // A name that passes the name rule but does not form a valid id is still
                    // rejected.
                    if (id == null)
                        return new ValidationResults(false, "invalid script name");

                    return true;
                }
            };

            var btnRename = new PostBackButtonLink()
            {
                InnerText = "Rename Script",
                ClickAsync = async () =>
                {
                    // The original extension is kept: renaming "build.ps1" to "release" gives
                    // "release.ps1", while "release.ps1" stays as entered. Both checks ignore
                    // case.
                    string newName = txtName.Value;
                    if (this.ScriptId.ItemType == RaftItemType.Script)
                    {
                        if (this.ScriptId.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) && !newName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
                            newName += ".ps1";
                        if (this.ScriptId.ItemName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) && !newName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                            newName += ".sh";
                    }

                    // The item is read again at click time, so the content rewritten is the
                    // content as it stands at the moment of the rename.
                    var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);

                    Privobex.Extensibility.RaftRepositories.RaftRepository2 raft;
                    // Global items are opened through the raft named in the id, and application
                    // items through the application's own raft.
                    if (this.ScriptId.ApplicationId.IsGlobal)
                        raft = await Factory.CreateRaftAsync(this.ScriptId.RaftId);
                    else
                        raft = await Factory.CreateApplicationRaftAsync(this.ScriptId.ApplicationId);
                    // The finally block disposes the repository, when it is disposable, whether
                    // the rename succeeds or throws.
                    try
                    {
                        var s = scriptInfo.Item.ReadAllText();

                        // A module is rewritten only when it compiles to exactly one template
                        // named like the item. The template is then renamed to the new name,
                        // keeping its parameters, body and top-level statements; any other module
                        // text is copied unchanged.
                        if (this.ScriptId.ItemType == RaftItemType.Module)
                        {
                            var compileInfo = Compiler.CompileText(s);
                            if (compileInfo.Script != null && compileInfo.Script.Templates.Count == 1 && compileInfo.Script.Templates.TryGetValue(this.ScriptId.ItemName, out var template))
                            {
                                using (var writer = new StringWriter())
                                {
                                    var scriptWriter = new ScriptWriter(writer);
                                    var scopedStatementBlock = new ScopedStatementBlock(
                                        compileInfo.Script.Statements,
                                        new[] { new NamedTemplate(newName, template.Parameters.Values, template.Body) }
                                    );
                                    scopedStatementBlock.Write(scriptWriter);
                                    s = writer.ToString();
                                }
                            }
                        }

                        // A database repository first writes the content under the old name and
                        // then renames that item in place. Any other repository writes a new item
                        // under the new name and then deletes the old one.
                        if (raft is DatabaseRaftRepository2 dbraft)
                        {
                            await raft.WriteRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName, s);
                            await dbraft.RenameRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName, newName);
                        }
                        else
                        {
                            await raft.WriteRaftItemAsync(this.ScriptId.ItemType, newName, s);
                            await raft.DeleteRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName);
                        }

                        // The commit records the current user's info. If any earlier step throws,
                        // the modal stays open.
                        await raft.CommitAsync(this.User.UserInfo);

                        this.CloseModalWindow(true);
                    }
                    finally
                    {
                        (raft as IDisposable)?.Dispose();
                    }


                }
            };

            this.MainContent.Add(
                new FlexPopupEditor(
                    new ContentContainer(
                        InfoBox.Warning(new P("Renaming a script may cause deployment failures.  You will need to reconfigure your targets in each stage of your release pipeline where this script was used.")),
                        new SlimFormField("Current name", this.ScriptId.ItemName),
                        new SlimFormField("Rename to", txtName)
                    ),
                    new FlexActionButtonContainer(
                        btnRename,
                        new CloseModalButtonLink()
                        {
                            InnerText = "Cancel"
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Scripts need Scripts_Edit, and modules and pipelines need Plans_Edit, each rolled up to
        /// the item's application. Any other item type throws.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            switch (this.ScriptId.ItemType)
            {
                case RaftItemType.Script:
                    UserContext.Current.ValidatePrivileges(ScopedTask.RolledUp(BuildMasterSecuredTask.Scripts_Edit, this.ScriptId.ApplicationId));
                    return;
                case RaftItemType.Module:
                case RaftItemType.Pipeline:
                    UserContext.Current.ValidatePrivileges(ScopedTask.RolledUp(BuildMasterSecuredTask.Plans_Edit, this.ScriptId.ApplicationId));
                    return;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Adds the stylesheet that belongs to this page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/scripts/renamescriptpage.cs.css"));
        }
    }
}
