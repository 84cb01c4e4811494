// Replacement for the outside Privobex.Web library: the page. A GET makes the page's controls
// and writes the document. A postback is a POST to the page's own URL naming the clicked button
// (form value __postback): the page makes its controls again (a list read meanwhile has its
// posted value already), binds the posted values to the inputs by id, validates them (Required, ServerValidate) and, when all are valid, runs the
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
        private string closeModalUrl;
        private string closeModalArgs;
        private bool controlsMade;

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
        /// <summary>The frame the page is written in; a popup window page has no site header or footer.</summary>
        protected virtual Privobex.Web.Controls.FauxMasterPage FauxMasterPage => Privobex.Web.Controls.FauxMasterPages.Default;
        /// <summary>False when an input of the postback failed validation.</summary>
        public bool IsValid { get; private set; } = true;
        public bool IsPostBack => this.Context != null && this.Context.Request.HttpMethod == "POST" && this.Context.Request.Form["__postback"] != null;

        public virtual ISimpleControl GetNotificationBar() => null;
        public virtual ISimpleControl GetNavigationBar() => null;
        public virtual ISimpleControl GetCurrentUserControl() => null;
        protected virtual string GetProductVersionText() => PrivobexLib.ApplicationVersion?.ToString();

        protected static KeyValuePair<string, object> Arg(string name, object value) => new KeyValuePair<string, object>(name, value);
        /// <summary>The URL of the page <typeparamref name="TPage"/> with the arguments (see HttpArgumentProvider.BuildUrl).</summary>
        protected static string BuildUrl<TPage>(params KeyValuePair<string, object>[] args) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<TPage>(args);

        public void IncludeClientResource(ClientResource resource) => this.clientResources.Include(resource);
        public void IncludeClientResources(params ClientResource[] resources)
        {
            foreach (var resource in resources)
                this.IncludeClientResource(resource);
        }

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

        /// <summary>Set to close the modal dialog this page is in once the response is written (see <see cref="PageFree.CloseModalOptions"/>).</summary>
        public CloseModalOptions CloseModalOptions
        {
            get => this.closeModal == null ? null : new CloseModalOptions { TriggerRefresh = this.closeModal.Value };
            set => this.closeModal = value?.TriggerRefresh;
        }

        /// <summary>Closes the modal dialog this page is in once the response is written; the opener reloads.</summary>
        /// <param name="refresh">Whether the opener reloads; the other flags are other names of it, and the first given wins.</param>
        public void CloseModalWindow(bool refresh = true, bool? refreshParent = null, bool? reloadParent = null, bool? navigateOnClose = null, bool? sendModalDataBack = null)
            => this.closeModal = refreshParent ?? reloadParent ?? navigateOnClose ?? sendModalDataBack ?? refresh;
        /// <summary>Closes the dialog, handing <paramref name="args"/> to the opener: a URL (string) is opened there; other values
        /// go as JSON to the callback the opener's script gave PrivobexWeb.openModal (without one, the opener reloads).</summary>
        public void CloseModalWindowWithArgs(object args)
        {
            if (args is string url)
                this.CloseModalWindow(url);
            else
                this.closeModalArgs = Newtonsoft.Json.JsonConvert.SerializeObject(args, new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeHtml });
            this.closeModal = true;
        }
        /// <summary>Closes the modal dialog this page is in; the opener goes to <paramref name="redirectUrl"/>.</summary>
        public void CloseModalWindow(string redirectUrl)
        {
            this.closeModal = true;
            this.closeModalUrl = redirectUrl;
        }

        /// <summary>Whether only parts of the page are being written again (never: this framework reloads whole pages).</summary>
        public bool IsPartialRender() => false;

        /// <summary>Writes an error of the page to the log.</summary>
        protected void LogError(string message, string details = null) => Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, message, "Web", details);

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

        public override Task ProcessRequestAsync(HttpContext context) => HttpContextFlow.Run(context, () => this.ProcessRequestCoreAsync(context));

        private async Task ProcessRequestCoreAsync(HttpContext context)
        {
            this.Context = context;
            context.Items[ContextKey] = this;
            context.Items[AutoIdKey] = 0;

            await this.InitializeAsync();
            await AhControls.InitializeTreeAsync(this.MainContent);
            this.controlsMade = true;

            var all = this.MainContent.SelectMany(AhControls.Descendants).ToList();
            // ids in tree order, the same on the GET and on the postback
            foreach (var e in all.Where(c => c is IPostBackDataHandler || c is PostBackButtonLink).Cast<Element>())
                _ = e.ID;
            // a control that posts values under its own key gets one from its id, when it has none
            foreach (var c in all.OfType<ISimplePostControl>().Where(c => !(c is IPostBackDataHandler) && string.IsNullOrEmpty(c.Key)))
                c.Key = ControlId(c) + "$value";

            // suggestions for an input that asks the server for them (AhTextInput.GetAutoCompleteValues)
            var autoCompleteId = context.Request.HttpMethod == "POST" ? context.Request.Form["__autocomplete"] : null;
            if (autoCompleteId != null)
            {
                var input = all.OfType<AhTextInput>().FirstOrDefault(i => i.ID == autoCompleteId && i.GetAutoCompleteValues != null)
                    ?? throw new HttpException(404, "There is no input " + autoCompleteId + " with suggestions.");
                var values = await input.GetAutoCompleteValues(context.Request.Form["term"] ?? string.Empty, context);
                context.Response.ContentType = "application/json";
                context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject((values ?? Enumerable.Empty<string>()).ToList()));
                return;
            }

            if (this.IsPostBack)
            {
                var form = context.Request.Form;
                // inputs that are not shown post nothing: they keep their values and are not validated
                var shown = this.MainContent.SelectMany(c => AhControls.Descendants(c, true)).ToList();
                var inputs = shown.OfType<IPostBackDataHandler>().ToList();
                foreach (var input in inputs)
                    input.LoadPostData(form);
                foreach (var control in shown.OfType<ISimplePostControl>().Where(c => !(c is IPostBackDataHandler)))
                    control.SetValues(form.GetValues(control.Key));

                bool valid = true;
                foreach (var input in inputs)
                {
                    if (!input.Validate().IsValid)
                        valid = false;
                }

                this.IsValid = valid;
                // an event raised by a control's script (PrivobexWeb.raiseEvent)
                var eventTarget = form["__eventTarget"];
                if (valid && !string.IsNullOrEmpty(eventTarget))
                {
                    var processor = all.OfType<ISimpleEventProcesser>().FirstOrDefault(c => ControlId(c) == eventTarget)
                        ?? throw new HttpException(400, "There is no control " + eventTarget + " to handle the event.");
                    await processor.ProcessEventAsync(form["__eventName"], form["__eventArgument"]);
                    // the controls were made before the event: the page is asked for again, to show the state after it
                    context.Response.Redirect(context.Request.RawUrl, false);
                    return;
                }

                var changedList = all.OfType<SelectList>().FirstOrDefault(l => l.AutoPostBack && l.ID == form["__postback"]);
                if (valid && changedList?.SelectedValueChangedAsync != null)
                    await changedList.SelectedValueChangedAsync();

                var button = all.OfType<PostBackButtonLink>().FirstOrDefault(b => b.ID == form["__postback"]);
                if (valid && button != null)
                    await button.RunAsync();

                if (context.Response.IsRequestBeingRedirected || context.Response.RedirectLocation != null)
                    return;
            }

            this.WriteDocument(context, all);
        }

        /// <summary>
        /// For an input whose value is read while the page makes its controls: the input gets its id
        /// now (the same on the GET and on the postback) and, on a postback, the value posted for it.
        /// </summary>
        internal void LoadPostDataEarly(IPostBackDataHandler input)
        {
            if (this.controlsMade)
                return;
            var id = input.ID;
            if (this.IsPostBack && this.Context.Request.Form[id] != null)
                input.LoadPostData(this.Context.Request.Form);
        }

        private static string ControlId(object control) => (control as IMandatoryClientIdPolicyContainer)?.ID ?? (control as Element)?.ID;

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
            // the scripts first: head content may hold scripts that use them (jQuery)
            foreach (var e in this.HeadContent.SelectMany(AhControls.Descendants).OfType<Element>())
            {
                foreach (var r in e.GetClientResourcesInternal())
                    this.IncludeClientResource(r);
            }
            foreach (var r in this.clientResources.Resources)
                r.WriteTag(w);
            foreach (var c in this.HeadContent)
                c.WriteHtml(w);
            w.Write("</head><body class=\"" + (this.IsModal() ? "modal" : "page") + (this.IsDarkModeEnabled ? " dark-mode" : "") + "\">");

            if (this.closeModal != null)
                w.Write("<script type=\"text/javascript\">PrivobexWeb.closeModal(" + (this.closeModalUrl != null ? HttpUtility.JavaScriptStringEncode(this.closeModalUrl, true) : this.closeModalArgs != null ? "null, true, " + this.closeModalArgs : (this.closeModal == false ? "null, false" : "")) + ");</script>");

            if (!this.IsModal() && this.FauxMasterPage.ShowSiteFrame)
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
            if (!this.IsModal() && this.FauxMasterPage.ShowSiteFrame && version != null)
                w.Write("<div id=\"footer\">" + HttpUtility.HtmlEncode(version) + "</div>");
            w.Write("</body></html>");
        }
    }
}
