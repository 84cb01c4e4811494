/*
 * Renders a modal that renames a pipeline, and refuses when the pipeline is gone or its working
 * copy has uncommitted edits. The server-side validator on the name input applies the common
 * pipeline naming rule. It then adds a global prefix where needed, parses an item id and rejects
 * names the pipeline cache already knows. The commit handler writes the working pipeline into the
 * raft for the pipeline's scope. It then either renames the stored item in place or copies it to
 * the new name and deletes the old one. Finally it commits, discards the working file, clears the
 * cache and closes onto the renamed pipeline's overview.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400), CanonicalUrl("/pipelines/rename"), SecuredTaskRequired(BuildMasterSecuredTask.Pipeline_Write), PageTitle("Rename Pipeline")]
    internal sealed class RenamePipelinePage : PipelineEditorPage
    {
        /// <summary>
        /// The pipeline id travels as the PipelineId query argument of the modal's URL.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId) => HttpArgumentProvider.BuildUrl<RenamePipelinePage>(Arg(nameof(PipelineId), pipelineId));

        protected override void CreateChildControls()
        {
            // With no stored pipeline there is nothing to rename, so the modal closes before any
            // controls are built.
            if (!this.RaftPipelineInfo.Exists)
            {
                this.CloseModalWindow();
                return;
            }

            // The rename writes the working copy into the raft, so pending edits must be committed
            // or undone first; only a Cancel button is offered here.
            if (this.WorkingPipelineChanged)
            {
                this.MainContent.Add(
                    InfoBox.Error(new P($"There are unsaved changes to the {this.PipelineId.ItemName} pipeline; you must commit or undo changes prior to renaming.")),
                    new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Cancel" })
                );
                return;
            }

            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = val =>
                {
                    // Naming-rule failures are returned unchanged before any id parsing or lookup.
                    var results = CommonNameValidator.Pipeline(val);
                    if (!results.IsValid)
                        return results;

                    // Global pipelines are addressed with a global:: prefix, so a typed name such
                    // as Deploy becomes global::Deploy for parsing, the duplicate lookup and the
                    // error message.
                    if (this.ApplicationId.IsGlobal)
                        val = "global::" + val;

                    var id = RaftItemId.TryParse(RaftItemType.Pipeline, this.ApplicationId, val);
                    if (id == null)
                        return new ValidationResults(false, "invalid pipeline name");

                    // The lookup goes through the cache, which the commit handler invalidates once
                    // the rename is done.
                    if (PipelineCache.GetPipeline(id).Exists)
                        return new ValidationResults(false, $"{val} already exists");

                    return true;
                }
            };

            var chkUpdateActiveReleases = new AhCheckboxInput
            {
                LabelText = "Update active releases and builds using this pipeline",
                Checked = true
            };

            var chkUpdateInactiveReleases = new AhCheckboxInput
            {
                LabelText = "Update inactive releases and builds using this pipeline",
                Checked = true
            };

            var btnCommit = new PostBackButtonLink
            {
                InnerText = "Rename Pipeline",
                ClickAsync = async () =>
                {
                    // The name is set on the working copy before serialisation, so every JSON
                    // write below carries the new name.
                    this.WorkingPipeline.Name = txtName.Value;

                    // Global pipelines are opened in the raft named by the id, and application
                    // pipelines in their application's raft; the using block disposes the raft
                    // after the commit.
                    using (var raft = this.PipelineId.ApplicationId.IsGlobal ? await Factory.CreateRaftAsync(this.PipelineId.RaftId) : await Factory.CreateApplicationRaftAsync(this.PipelineId.ApplicationId))
                    {
                        // Database rafts can rename in place: the current working content is first
                        // saved under the old name, and that item is then renamed.
                        if (raft is DatabaseRaftRepository2 dbraft)
                        {
                            await raft.WriteRaftItemAsync(RaftItemType.Pipeline, this.PipelineId.ItemName, this.WorkingPipeline.ToJson());
                            await dbraft.RenameRaftItemAsync(RaftItemType.Pipeline, this.PipelineId.ItemName, txtName.Value);

                            // Releases and builds are updated only when at least one box is
                            // ticked; the two flags pick active and inactive ones separately.
                            if (chkUpdateActiveReleases.Checked || chkUpdateInactiveReleases.Checked)
                                await dbraft.DbContext.Pipelines_RenamePipelineAsync(this.PipelineId.ItemName, txtName.Value, this.PipelineId.ApplicationId, chkUpdateActiveReleases.Checked, chkUpdateInactiveReleases.Checked);
                        }
                        else
                        {
                            // Other rafts have no rename, so the item is written under the new
                            // name before the old one is deleted, and the old item is removed only
                            // after the new one exists.
                            await raft.WriteRaftItemAsync(RaftItemType.Pipeline, txtName.Value, this.WorkingPipeline.ToJson());
                            await raft.DeleteRaftItemAsync(RaftItemType.Pipeline, this.PipelineId.ItemName);
                        }

                        // The raft changes are committed in the current user's name.
                        await raft.CommitAsync(this.User.UserInfo);

                        // The working file is keyed by the old id and the cache still holds the
                        // old name, so both are cleared.
                        DeleteWorkingFile(this.PipelineId.ToString());
                        PipelineCache.InvalidateAll();

                        // The global:: prefix is added back for global pipelines so the parsed id,
                        // and the overview URL built from it, point at the renamed item.
                        var itemName = this.PipelineId.ApplicationId.IsGlobal ? "global::" + txtName.Value : txtName.Value;
                        this.CloseModalWindow(PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, this.PipelineId.ApplicationId, itemName), this.ApplicationId));
                    }
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(new P("Renaming a pipeline may cause deployment failures or lost links between builds/releases and this original pipeline.")),
                new SlimFormField("Current name", this.PipelineId.ItemName),
                new SlimFormField("Rename to", txtName),
                new SlimFormField(
                   "Options",
                   new Div(chkUpdateActiveReleases),
                   new Div(chkUpdateInactiveReleases)
                ),
                new ActionButtonContainer(
                    btnCommit,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
