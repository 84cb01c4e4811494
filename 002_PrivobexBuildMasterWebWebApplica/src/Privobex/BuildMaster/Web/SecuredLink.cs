using System.Linq;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web
{
    /// <summary>
    /// A link shown as a link only to a user who may perform one of <see cref="Tasks"/> (in the
    /// application or environment when given); anyone else sees its text.
    /// </summary>
    public class SecuredLink : A
    {
        public SecuredLink() : base()
        {
        }

        public string Text { get; set; }
        public string NavigateUrl { get; set; }
        public BuildMasterSecuredTask[] Tasks { get; set; }
        public int? ApplicationId { get; set; }
        public int? EnvironmentId { get; set; }
        /// <summary>Whether the user needs any one of the tasks (default) or all of them.</summary>
        public TaskValidationMode TaskMode { get; set; } = TaskValidationMode.Any;
        /// <summary>When true, a user who may not follow the link sees nothing instead of its text.</summary>
        public bool HideIfUnauthorized { get; set; }

        internal bool IsAuthorized => this.Tasks == null || this.Tasks.Length == 0
            || (this.TaskMode == TaskValidationMode.All
                ? this.Tasks.All(this.CanPerform)
                : this.Tasks.Any(this.CanPerform));

        private bool CanPerform(BuildMasterSecuredTask task) => WebUserContext.CanPerformTask(task, applicationId: this.ApplicationId, environmentId: this.EnvironmentId);

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            if (this.Text != null)
                this.InnerText = this.Text;
            if (!this.IsAuthorized)
            {
                if (this.HideIfUnauthorized)
                    return;
                foreach (var c in this.Controls)
                    c.WriteHtml(writer);
                return;
            }
            if (this.NavigateUrl != null)
                this.Href = this.NavigateUrl;
            base.WriteHtml(writer);
        }

        public enum TaskValidationMode
        {
            Any,
            All
        }
    }

    public static class SecuredLinkExtensions
    {
        /// <summary>
        /// The link itself for a user who may perform <paramref name="task"/> (in the application or
        /// environment when given), else its content without the link.
        /// </summary>
        public static ISimpleControl ToSecuredLink(this A link, BuildMasterSecuredTask task, int? appId = null, int? environmentId = null, int? projectId = null)
        {
            if (WebUserContext.CanPerformTask(task, applicationId: appId ?? projectId, environmentId: environmentId))
                return link;

            return new Span(link.Controls.ToArray()) { Visible = link.Visible };
        }
    }
}
