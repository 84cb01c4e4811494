/*
 * Base for release template editor pages. It keeps an edited "working" copy of a template as JSON
 * in a temporary database file keyed by the template's raft item id, and falls back to the saved
 * raft item when no such file exists. The saved template and the working copy are each loaded
 * lazily, at most once per page instance. Comparing their JSON detects unsaved edits. Saving
 * writes the temporary file, deleting it discards the draft, and the list page uses
 * GetWorkingFilePath to detect drafts.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.IO;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    internal abstract class ReleaseTemplateEditorPageBase : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler
    {
        /// <summary>
        /// TemplateId can only be set after the constructor runs, so both loads are deferred until
        /// first access.
        /// </summary>
        private readonly Lazy<ReleaseTemplateLoadResults> templateInfo;
        private readonly Lazy<ReleaseTemplate?> workingTemplate;

        public ReleaseTemplateEditorPageBase()
        {
            templateInfo = new Lazy<ReleaseTemplateLoadResults>(() => ReleaseTemplate.LoadFromRaft(this.TemplateId));
            workingTemplate = new Lazy<ReleaseTemplate?>(TryGetWorkingTemplate);
        }

        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.ReleaseTemplate)]
        public RaftItemId TemplateId { get; set; }
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Security is scoped to the template's own application, not to the ApplicationId property.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.TemplateId.ApplicationId;

        protected ReleaseTemplate? WorkingTemplate => this.workingTemplate.Value;
        public ReleaseTemplateLoadResults RaftTemplateInfo => this.templateInfo.Value;

        /// <summary>
        /// Two nulls compare equal, while a null working copy against a loaded template counts as
        /// changed.
        /// </summary>
        protected bool WorkingTemplateChanged => !string.Equals(this.WorkingTemplate?.ToJson(), this.RaftTemplateInfo.ReleaseTemplate?.ToJson());

        /// <summary>
        /// The instance version reuses the cached raft load; the static overload below loads from
        /// the raft again each time.
        /// </summary>
        protected ReleaseTemplate GetWorkingTemplate()
        {
            var dbFile = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.TemplateId));
            if (dbFile == null)
            {
                return this.RaftTemplateInfo.ReleaseTemplate;
            }

            return ReleaseTemplate.CreateFromJson(PrivobexLib.UTF8Encoding.GetString(dbFile.Content_Bytes));
        }
        protected static ReleaseTemplate GetWorkingTemplate(RaftItemId templateId)
        {
            var dbFile = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(templateId));
            if (dbFile != null)
            {
                return ReleaseTemplate.CreateFromJson(PrivobexLib.UTF8Encoding.GetString(dbFile.Content_Bytes));
            }

            return ReleaseTemplate.LoadFromRaft(templateId).ReleaseTemplate;
        }
        /// <summary>
        /// Any failure, such as invalid draft JSON or a raft load error, yields null, which makes
        /// SaveWorkingTemplateAndClose throw.
        /// </summary>
        protected ReleaseTemplate? TryGetWorkingTemplate()
        {
            try
            {
                return this.GetWorkingTemplate();
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Writes only the draft file, not the raft item, and closes the modal without refreshing
        /// the parent page.
        /// </summary>
        protected void SaveWorkingTemplateAndClose()
        {
            if (this.WorkingTemplate == null)
                throw new InvalidOperationException("Template not loaded");

            SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);

            this.CloseModalOptions = new Privobex.Web.PageFree.CloseModalOptions
            {
                TriggerRefresh = false
            };
        }
        public static void SaveWorkingTemplate(RaftItemId templateId, ReleaseTemplate template) => SaveWorkingTemplateJson(templateId, template.ToJson());
        public static void SaveWorkingTemplateJson(RaftItemId templateId, string templateJson)
        {
            DB.TemporaryFiles_WriteFile(GetWorkingFilePath(templateId), PrivobexLib.UTF8Encoding.GetBytes(templateJson));
        }
        /// <summary>
        /// Each run of an invalid file-name character splits the id and is replaced by "_", with
        /// the raft's numeric id as a prefix. For raft id 3 and an id text "a/b", the result is
        /// "ReleaseTemplateEditor" combined with "3.a_b.json".
        /// </summary>
        public static string GetWorkingFilePath(RaftItemId templateId)
        {
            var sanitizedItemName = string.Join("_", templateId.ToString().Split(Path.GetInvalidFileNameChars()));

            var path = Path.Combine("ReleaseTemplateEditor", $"{templateId.RaftId.Id}.{sanitizedItemName}.json");

            return path;
        }
        /// <summary>
        /// Removes the draft for the id parsed from the string, so later loads fall back to the
        /// saved raft item.
        /// </summary>
        [AjaxMethod]
        protected static void DeleteWorkingFile(string templateId)
        {
            DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(RaftItemId.Parse(templateId)));
        }
    }
}
