// Replacement for the outside Privobex.Web library: the page. A GET makes the page's controls
// and writes the document. A postback is a POST to the page's own URL naming the clicked button
// (form value __postback): the page makes its controls again, binds the posted values to the
// inputs by id, validates them (Required, ServerValidate) and, when all are valid, runs the
// button's Click/ClickAsync; then the document is written (unless the action redirected).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Web.PageFree
{
    public abstract class SimplePageBase : HttpTaskAsyncHandler
    {
        private const string ContextKey = "Privobex.Web.PageFree.SimplePageBase";
        private const string AutoIdKey = "Privobex.Web.PageFree.SimplePageBase.AutoId";
        private readonly ClientResourceManager clientResources = new ClientResourceManager();
        private bool? closeModal;

        protected SimplePageBase()
        {
            this.Title = this.GetType().GetCustomAttribute<PageTitleAttribute>()?.Title;
        }

        /// <summary>The page being processed in the current request.</summary>
        public static SimplePageBase Current => HttpContext.Current?.Items[ContextKey] as SimplePageBase;

        public HttpContext Context { get; private set; }
        public string Title { get; set; }
        public ControlCollection HeadContent { get; } = new ControlCollection();
        public ControlCollection MainContent { get; } = new ControlCollection();
        public ClientResourceManager ClientResourceManager => this.clientResources;
        public virtual bool IsDarkModeEnabled => false;
        protected virtual string PageLanguage => "en";

        public bool IsModal() => this.GetType().IsDefined(typeof(ModalPageAttribute), true);
        public bool IsPostBack => this.Context != null && this.Context.Request.HttpMethod == "POST" && this.Context.Request.Form["__postback"] != null;

        public virtual ISimpleControl GetNotificationBar() => null;
        public virtual ISimpleControl GetNavigationBar() => null;
        public virtual ISimpleControl GetCurrentUserControl() => null;
        protected virtual string GetProductVersionText() => PrivobexLib.ApplicationVersion?.ToString();

        protected static KeyValuePair<string, object> Arg(string name, object value) => new KeyValuePair<string, object>(name, value);

        public void IncludeClientResource(ClientResource resource) => this.clientResources.Include(resource);

        /// <summary>The framework script and jQuery, which every page uses.</summary>
        protected virtual void IncludePageClientResources()
        {
            this.IncludeClientResource(PrivobexLibWebCR.jquery);
            this.IncludeClientResource(PrivobexLibWebCR.privobexweb);
        }

        /// <summary>The page's own stylesheet and script.</summary>
        protected virtual void AddSideBySideResources()
        {
        }

        /// <summary>Runs after the controls are made.</summary>
        protected virtual Task InitializeAsync()
        {
            this.IncludePageClientResources();
            this.AddSideBySideResources();
            return Task.CompletedTask;
        }

        /// <summary>Closes the modal dialog this page is in once the response is written; the opener reloads.</summary>
        public void CloseModalWindow(bool refresh = true) => this.closeModal = refresh;

        public void RedirectAndCompleteRequest(string url) => this.Context.Response.RedirectAndCompleteRequest(url);

        internal static string NextAutoId()
        {
            var items = HttpContext.Current?.Items;
            if (items == null)
                return "ctl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int n = (items[AutoIdKey] as int? ?? 0) + 1;
            items[AutoIdKey] = n;
            return "ctl" + n;
        }

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            this.Context = context;
            context.Items[ContextKey] = this;
            context.Items[AutoIdKey] = 0;

            await this.InitializeAsync();

            var all = this.MainContent.SelectMany(AhControls.Descendants).ToList();
            // ids in tree order, the same on the GET and on the postback
            foreach (var e in all.Where(c => c is IPostBackDataHandler || c is PostBackButtonLink).Cast<Element>())
                _ = e.ID;

            if (this.IsPostBack)
            {
                var form = context.Request.Form;
                var inputs = all.OfType<IPostBackDataHandler>().ToList();
                foreach (var input in inputs)
                    input.LoadPostData(form);

                bool valid = true;
                foreach (var input in inputs)
                {
                    if (!input.Validate().IsValid)
                        valid = false;
                }

                var button = all.OfType<PostBackButtonLink>().FirstOrDefault(b => b.ID == form["__postback"]);
                if (valid && button != null)
                    await button.RunAsync();

                if (context.Response.IsRequestBeingRedirected)
                    return;
            }

            this.WriteDocument(context, all);
        }

        private void WriteDocument(HttpContext context, List<ISimpleControl> all)
        {
            foreach (var e in all.OfType<Element>())
            {
                foreach (var r in e.GetClientResourcesInternal())
                    this.IncludeClientResource(r);
            }

            context.Response.ContentType = "text/html";
            var w = new SlimHtmlTextWriter(context.Response.Output);
            w.Write("<!DOCTYPE html>\n<html lang=\"" + this.PageLanguage + "\"><head><meta charset=\"utf-8\" />");
            w.Write("<title>" + HttpUtility.HtmlEncode(this.Title) + "</title>");
            foreach (var c in this.HeadContent)
                c.WriteHtml(w);
            foreach (var r in this.clientResources.Resources)
                r.WriteTag(w);
            w.Write("</head><body class=\"" + (this.IsModal() ? "modal" : "page") + (this.IsDarkModeEnabled ? " dark-mode" : "") + "\">");

            if (this.closeModal != null)
                w.Write("<script type=\"text/javascript\">PrivobexWeb.closeModal();</script>");

            if (!this.IsModal())
            {
                w.Write("<div id=\"header\">");
                this.GetNavigationBar()?.WriteHtml(w);
                this.GetCurrentUserControl()?.WriteHtml(w);
                w.Write("</div>");
                this.GetNotificationBar()?.WriteHtml(w);
            }
            else if (this.Title != null)
            {
                w.Write("<h1 class=\"modal-title\">" + HttpUtility.HtmlEncode(this.Title) + "</h1>");
            }

            w.Write("<form id=\"__pageForm\" method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(context.Request.RawUrl) + "\">");
            w.Write("<input type=\"hidden\" id=\"__postback\" name=\"__postback\" />");
            w.Write("<div id=\"main-content\">");
            foreach (var c in this.MainContent)
                c.WriteHtml(w);
            w.Write("</div></form>");

            var version = this.GetProductVersionText();
            if (!this.IsModal() && version != null)
                w.Write("<div id=\"footer\">" + HttpUtility.HtmlEncode(version) + "</div>");
            w.Write("</body></html>");
        }
    }
}
