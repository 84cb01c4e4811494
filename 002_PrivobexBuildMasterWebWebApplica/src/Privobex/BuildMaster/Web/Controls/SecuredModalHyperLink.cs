/*
 * Provides a modal hyperlink that disables itself, and can also hide itself, when the current user
 * lacks permission for a list of tasks. During asynchronous initialization each task is scoped to
 * the optional application and environment IDs and checked in one batch, and the results are
 * combined according to TaskMode. Enabled and ToolTip read and write the disabled and title HTML
 * attributes.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.Controls
{
    public class SecuredModalHyperLink : ModalHyperLink
    {
        public SecuredModalHyperLink() : base()
        {
        }
        public BuildMasterSecuredTask[] Tasks { get; set; }
        public TaskValidationMode TaskMode { get; set; }
        public int? EnvironmentId { get; set; }
        public int? ApplicationId { get; set; }
        public int? ApplicationGroupId { get; set; }
        public bool HideIfUnauthorized { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            //General Logic:
            //  Check if user has any permission of specified list
            //  Checks application ID and/or env, if specified
            //  if those aren't specified, it check in general

            if (this.Tasks == null || this.Tasks.Length == 0)
                return;

            if (!this.Visible)
                return;

            // Every task gets the same scope; a null ApplicationId or EnvironmentId leaves that
            // part of the scope unset.
            var tasks = WebUserContext.CanPerformTasks(this.Tasks.Select(t => new ScopedTask(t, this.ApplicationId, null, this.EnvironmentId)));

            // TaskMode defaults to RequireAll, the enum's first member, so when it is not set
            // every task must pass. For example, tasks A and B with results true and false are
            // denied under RequireAll and allowed under RequireAny.
            bool canPerform = (this.TaskMode == TaskValidationMode.RequireAll) ? tasks.All(b => b) : tasks.Any(b => b);

            if (!canPerform)
            {
                // A successful check never re-enables the link, so if Enabled was set to false
                // elsewhere it stays false.
                this.Enabled = false;
                if (this.HideIfUnauthorized)
                {
                    this.Visible = false;
                }
            }
        }

        public string ToolTip
        {
            get { return this.Attributes["title"]; }
            set { this.Attributes["title"] = value; }
        }

        /// <summary>
        /// The disabled state exists only in the attributes collection, so setting this to true
        /// removes the attribute instead of storing a value.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this.Attributes["disabled"] != "disabled";
            }
            set
            {
                if (!value)
                {
                    this.Attributes["disabled"] = "disabled";
                }
                else
                {
                    this.Attributes.Remove("disabled");
                }
            }
        }

        #region Nested Classes
        
        public enum TaskValidationMode
        {
            RequireAll,
            RequireAny
        }
        #endregion
    }
}
