/*
 * Builds a modal form that creates a raft or edits an existing one. With a valid raft id, the
 * stored row is loaded and its configuration XML deserialized into a repository object; a row with
 * no configuration gives a database repository, and the object's runtime type replaces any
 * RaftType argument. Without an id, RaftType must be supplied. A type-specific editor is bound to
 * the loaded object or a fresh instance, and Save builds another instance of the same type, copies
 * the editor values into it and stores name, environment and serialized configuration in one
 * create-or-update call. The loaded object is disposed when control building ends.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [ModalPage]
    [PageTitle("Create or Edit Raft")]
    [CanonicalUrl("/administration/rafts/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServer)]
    internal sealed class EditRaftPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional; a valid id switches the page into edit mode.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public RaftId RaftId { get; set; }

        /// <summary>
        /// Needed only when creating; in edit mode it is overwritten from the stored configuration.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type RaftType { get; set; }

        public static string BuildUrl(RaftId raftId)
        {
            return HttpArgumentProvider.BuildUrl<EditRaftPage>(
                Arg("RaftId", raftId)
            );
        }
        public static string BuildUrl(Type raftType)
        {
            return HttpArgumentProvider.BuildUrl<EditRaftPage>(
                Arg("RaftType", raftType)
            );
        }

        protected override void CreateChildControls()         
        {
            Data.Tables.Rafts raft = null;
            RaftRepository2 raftObj = null;

            try
            {
                // An absent or invalid id means a new raft, so raft and raftObj stay null.
                if (this.RaftId.Valid)
                {
                    raft = DB.Rafts_GetRaft(this.RaftId, null);
                    // A null configuration means a plain database raft, matching Save, which
                    // stores null for DatabaseRaftRepository2.
                    raftObj = raft.Raft_Configuration != null
                        ? Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(raft.Raft_Configuration, true)
                        : new DatabaseRaftRepository2();

                    // Overriding the argument keeps the editor type in line with the stored
                    // configuration.
                    this.RaftType = raftObj.GetType();
                }

                // Neither id nor type was given, so there is no type to build an editor for.
                if (this.RaftType == null)
                    throw new InvalidOperationException("RaftType not specified.");

                if (raftObj != null)
                    this.Title = "Edit " + raftObj.RaftName + " Raft";

                // The pattern allows a letter followed by up to 49 letters, digits, hyphens or
                // underscores: "my-raft_2" passes, "2raft" does not. The server check compares
                // names case-insensitively but skips this raft's own row, so renaming a raft only
                // in case still passes.
                var txtName = new AhTextInput()
                {
                    Required = true,
                    Value = raft?.Raft_Name,
                    Pattern = @"[A-Za-z][-_A-Za-z0-9]{0,49}",
                    ServerValidate = val =>
                    {
                        if (DB.Rafts_GetRafts().Any(r => string.Equals(r.Raft_Name, val, StringComparison.OrdinalIgnoreCase) && r.Raft_Id != this.RaftId))
                            return new ValidationResults(false, "Another raft with that name exists.");

                        return CommonNameValidator.Raft(val);
                    }
                };

                var lstEnvironments = new SelectList(
                    new[] { new SelectListItem("not environment restricted") }.Concat(
                        DB.Environments_GetEnvironments()
                        .Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString(), selected: e.Environment_Id == raft?.Environment_Id))
                    )
                );

                // The editor is chosen by raft type and given the raft's environment, or null when
                // creating.
                var editor = RaftRepository2Editor.GetEditor(this.RaftType, raft?.Environment_Id);
                // A new raft gets a default instance built by the type's parameterless
                // constructor.
                editor.BindToInstance(raftObj ?? Activator.CreateInstance(this.RaftType));

                var saveButton = new PostBackButtonLink("Save", () =>
                {
                    // A fresh instance is used because raftObj is disposed in the finally block
                    // once control building ends; the using disposes this one after saving.
                    using (var newRaft = (RaftRepository2)Activator.CreateInstance(this.RaftType))
                    {
                        editor.WriteToInstance(newRaft);
                        // Database rafts are saved with a null configuration, which the load
                        // branch above reads back as a DatabaseRaftRepository2.
                        DB.Rafts_CreateOrUpdateRaft(
                            txtName.Value,
                            lstEnvironments.SelectedValue.ParseInt(),
                            newRaft is DatabaseRaftRepository2 ? null : Persistence.SerializeToPersistedObjectXml(newRaft),
                            this.RaftId
                        );
                    }

                    this.CloseModalWindow(true);
                });

                // The Default warning is visible only when the stored name equals DefaultName
                // ignoring case; for a new raft, raft is null and the check is false.
                this.MainContent.Add(
                    new InfoBox
                    {
                        BoxType = InfoBoxType.Warning,
                        Visible = RaftRepository2.DefaultName.Equals(raft?.Raft_Name, StringComparison.OrdinalIgnoreCase),
                        Children =
                        {
                            "This is the ",
                            new B("Default"),
                            " raft. You can rename it, but doing so will mean that you have to ",
                            "explicitly refer to plans and assets by the raft name (e.g. ", new Element("code", "raft-name::my-asset"), " instead of ", new Element("code", "my-asset"), ")."
                        }
                    },
                    new SlimFormField("Name:", txtName),
                    editor.EditorControl,
                    new ActionButtonContainer(saveButton, new CloseModalButtonLink())
                );
            }
            finally
            {
                // Errors from Dispose are swallowed so they cannot replace an exception thrown in
                // the try block.
                try { raftObj?.Dispose(); } catch { }
            }
        }
    }
}
