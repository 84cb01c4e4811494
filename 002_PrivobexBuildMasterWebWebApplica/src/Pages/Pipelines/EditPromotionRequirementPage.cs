/*
 * Serves a modal form that either edits an existing automatic approval on a stage's gate or
 * creates a new one of a given requirement type. With no Type argument it loads the approval at
 * Index, binds an editor for its runtime type and records that type. With a Type argument it shows
 * an unbound editor for that type. The save handler fills either the loaded instance or a newly
 * created one. InsertOrUpdate then stores it at Index or appends it, and the working pipeline is
 * saved and the modal closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/edit-requirement")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditPipelines)]
    internal sealed class EditPromotionRequirementPage : PipelineEditorPage
    {
        /// <summary>
        /// Passing a type without an index creates a new approval; passing an index without a type
        /// edits the existing one.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, Type type = null)
        {
            return HttpArgumentProvider.BuildUrl<EditPromotionRequirementPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(Index), index),
                Arg(nameof(Type), type)
            );
        }

        [QueryStringArgument]
        public string Stage { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }

        protected override void CreateChildControls()
        {
            // The null-conditional covers a missing pipeline, so a missing pipeline or a missing
            // stage both close the modal.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.Stage);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            PromotionRequirement instance;
            ExtensionEditor editor;
            // A null Type means edit mode, which requires Index to be below the approval count.
            // For example, with two approvals, Index 2 throws.
            if (this.Type == null)
            {
                // editing existing automatic approval gate
                if (this.Index == null)
                {
                    throw new ArgumentNullException(nameof(this.Index));
                }

                if (this.Index >= stage.Gate.AutomaticApprovals.Count)
                {
                    throw new IndexOutOfRangeException($"Automatic approval gate index {this.Index} not found in {this.WorkingPipeline.Name} pipeline stage {this.Stage}.");
                }

                instance = stage.Gate.AutomaticApprovals[this.Index.Value];
                editor = PromotionRequirementEditor.GetEditor(instance.GetType());
                editor.BindToInstance(instance);
                // Recording the loaded type gives the title lookup below a non-null Type in both
                // modes.
                this.Type = instance.GetType();
            }
            else
            {
                editor = PromotionRequirementEditor.GetEditor(this.Type);
                instance = null;
            }

            // If the type has no DisplayNameAttribute, the name part of the title is left blank.
            this.Title = $"Edit {this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName} Approval";
            var saveLink = new PostBackButtonLink();
            saveLink.InnerText = "Save";
            saveLink.Click = () =>
            {
                // In edit mode this is the bound existing object, which the editor overwrites in
                // place. In create mode a new instance of Type is made through its parameterless
                // constructor.
                instance = instance ?? (PromotionRequirement)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);
                InsertOrUpdate(stage.Gate.AutomaticApprovals, instance);

                this.SaveWorkingPipelineAndClose();
            };
            this.MainContent.Add(
                editor.EditorControl,
                new ActionButtonContainer(
                    saveLink,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// A set Index replaces that entry, otherwise the item is appended. When both Type and
        /// Index are given, a new instance of Type replaces the entry at Index.
        /// </summary>
        private void InsertOrUpdate<T>(IList<T> list, T newItem)
        {
            if (this.Index != null)
                list[this.Index.Value] = newItem;
            else
                list.Add(newItem);
        }
    }
}
