// Replacement for the outside Privobex.Web library: info blocks, styled tables, script helpers
// and action links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Web.Controls
{
    public enum InfoBlockType
    {
        Information,
        Success,
        Warning,
        Error,
        NoChange,
        Loading,
        Pending,
        Executing,
        Processing,
        Failed,
        Complete,
        None,
        Remark,
        Info,
        Working,
        User,
        Deleted,
        Unknown,
        InfoAlt,
        Canceled,
        NotApplicable,
        Progress,
        Secondary,
        ProcessCompleted,
        ProcessStarted,
        NeutralInfo,
        OK,
        Other,
        Idle,
        Inactive,
        Normal,
        Drifted,
        Tip,
        Danger,
        Status,
        Plain,
        Default,
        Cancelled
    }

    /// <summary>A short status line; its type is written as a CSS class.</summary>
    public class InfoBlock : Element
    {
        public InfoBlock(params object[] content) : base("div", content)
        {
        }

        public InfoBlockType BlockType { get; set; }
        public bool Solid { get; set; } = true;

        public static InfoBlock Error(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Error };
        public static InfoBlock Warning(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Warning };
        public static InfoBlock Success(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Success };
        public static InfoBlock Drifted(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Drifted };
        public static InfoBlock Info(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Info };
        public static InfoBlock Pending(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Pending };
        public static InfoBlock Unknown(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Unknown };
        public static InfoBlock Executing(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Executing };

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            var classes = "info-block " + this.BlockType.ToString().ToLowerInvariant() + (this.Solid ? " solid" : "") + (this.Class != null ? " " + this.Class : "");
            if (this.HasId || this.IsIdRequired)
                writer.WriteAttribute("id", this.ID);
            writer.WriteAttribute("class", classes);
            writer.WriteAttribute("style", this.Style);
            foreach (var a in this.Attributes)
                writer.WriteAttribute(a.Key, a.Value);
        }
    }

    /// <summary>A table whose first row is its header row: an empty one (not written) until a header row is given or added.</summary>
    public class StyledTable : Element
    {
        public StyledTable(params object[] content) : base("table", content)
        {
            this.Classes.Add("styled-table");
            if (!(this.Controls.FirstOrDefault() is StyledTableHeaderRow))
                this.Controls.Insert(0, this.Controls.Placeholder = new StyledTableHeaderRow());
        }

        public ControlCollection Rows => this.Controls;
    }

    public class StyledTableRow : Element
    {
        /// <summary>Each item of content that is not already a cell becomes one cell.</summary>
        public StyledTableRow(params object[] content) : base("tr")
        {
            foreach (var c in content ?? new object[0])
            {
                // a null item makes no cell (a column left out)
                if (c != null)
                    this.Controls.Add(c is StyledTableCell || c is Td || c is Th ? (ISimpleControl)c : new StyledTableCell(c));
            }
        }

        public ControlCollection Cells => this.Controls;
    }

    public class StyledTableHeaderRow : StyledTableRow
    {
        public StyledTableHeaderRow(params string[] headings)
        {
            foreach (var h in headings)
                this.Controls.Add(new Th(h));
        }
        /// <summary>Each item that is not already a header cell becomes one; a null item makes no cell.</summary>
        public StyledTableHeaderRow(params object[] headings)
        {
            foreach (var h in headings ?? new object[0])
            {
                if (h != null)
                    this.Controls.Add(h is StyledTableHeaderCell || h is Th ? (ISimpleControl)h : new Th(h));
            }
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Controls.Count > 0)
                base.WriteHtml(writer);
        }
    }

    public class StyledTableHeaderCell : Element
    {
        public StyledTableHeaderCell(params object[] content) : base("th", content)
        {
        }

        public int? ColumnSpan
        {
            get => AH.ParseInt(this.Attributes.TryGetValue("colspan", out var c) ? c : null);
            set => this.Attributes["colspan"] = value?.ToString();
        }
    }

    public class StyledTableCell : Element
    {
        public StyledTableCell(params object[] content) : base("td", content)
        {
        }

        /// <summary>The cell's width: pixels (an int) or a percentage (CssUnit.Percentage).</summary>
        public CssUnit? Width
        {
            get => this.width;
            set
            {
                this.width = value;
                this.Attributes["width"] = value?.ToString();
            }
        }
        private CssUnit? width;

        public int? ColumnSpan
        {
            get => AH.ParseInt(this.Attributes.TryGetValue("colspan", out var c) ? c : null);
            set => this.Attributes["colspan"] = value?.ToString();
        }
    }

    /// <summary>Writes a script run when the document is ready (jQuery).</summary>
    public sealed class RenderJQueryDocReadyDelegator : Element
    {
        private readonly Action<SlimHtmlTextWriter> render;

        public RenderJQueryDocReadyDelegator(Action<SlimHtmlTextWriter> render) : base(null) => this.render = render;

        protected override IEnumerable<ClientResource> GetClientResources() { yield return PrivobexLibWebCR.jquery; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            writer.Write("<script type=\"text/javascript\">$(function(){");
            this.render(writer);
            writer.Write("});</script>");
        }
    }

    /// <summary>
    /// A call of an [AjaxMethod] static method with its arguments, made by a link's click: the
    /// browser posts to the method's URL (see DynamicHttpHandling) with the arguments as form
    /// values named arg0, arg1, ...
    /// </summary>
    public sealed class ActionHandlerDirective
    {
        private ActionHandlerDirective(Delegate method, params object[] args)
        {
            this.Url = DynamicHttpHandling.GetJavascriptDataUrl(method);
            this.Arguments = args;
        }

        public string Url { get; }
        public object[] Arguments { get; }

        public static ActionHandlerDirective Create(Action method) => new ActionHandlerDirective(method);
        public static ActionHandlerDirective Create<T>(Action<T> method, T arg) => new ActionHandlerDirective(method, arg);
        public static ActionHandlerDirective Create<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => new ActionHandlerDirective(method, arg1, arg2);
        public static ActionHandlerDirective CreateAsync(Func<Task> method) => new ActionHandlerDirective(method);
        public static ActionHandlerDirective CreateAsync<T>(Func<T, Task> method, T arg) => new ActionHandlerDirective(method, arg);
        public static ActionHandlerDirective Create<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => new ActionHandlerDirective(method, arg1, arg2, arg3);
        public static ActionHandlerDirective Create<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => new ActionHandlerDirective(method, arg1, arg2, arg3, arg4);
        public static ActionHandlerDirective CreateAsync<T1, T2>(Func<T1, T2, Task> method, T1 arg1, T2 arg2) => new ActionHandlerDirective(method, arg1, arg2);
        public static ActionHandlerDirective CreateAsync<T1, T2, T3>(Func<T1, T2, T3, Task> method, T1 arg1, T2 arg2, T3 arg3) => new ActionHandlerDirective(method, arg1, arg2, arg3);

        internal void WriteDataAttributes(Element element)
        {
            element.Attributes["data-action-url"] = this.Url;
            var form = new Dictionary<string, string>();
            for (int i = 0; i < this.Arguments.Length; i++)
                form["arg" + i] = this.Arguments[i]?.ToString();
            element.Attributes["data-action-args"] = JsonConvert.SerializeObject(form);
        }
    }

    /// <summary>
    /// A link that runs an action directive, then reloads the page (RefreshOnClose and
    /// UpdateOnClose both reload).
    /// </summary>
    public class ActionHyperLink : A
    {
        public ActionHyperLink(ActionHandlerDirective action, params object[] content) : base("#", content)
        {
            this.Action = action;
        }
        public ActionHyperLink() : base("#", new object[0])
        {
        }

        public ActionHandlerDirective Action { get; private set; }
        public ActionHandlerDirective ActionHandler { get => this.Action; set => this.Action = value; }
        public string ConfirmationMessage { get; set; }
        public bool RefreshOnClose { get; set; }
        /// <summary>What to show again after the action or dialog (a control or a PartialRenderDirective); the page is reloaded.</summary>
        public object UpdateOnClose { get; set; }
        /// <summary>Where the browser goes once the action has run (instead of reloading).</summary>
        public string RedirectToOnClose { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Action.WriteDataAttributes(this);
            if (this.RedirectToOnClose != null)
                this.Attributes["data-redirect"] = this.RedirectToOnClose;
            this.Attributes["onclick"] = "return PrivobexWeb.action(this);";
            if (this.ConfirmationMessage != null)
                this.Attributes["data-confirm"] = this.ConfirmationMessage;
            base.WriteAttributes(writer);
        }
    }


    /// <summary>
    /// A link that opens its URL in a modal dialog (an iframe); closing it reloads this page, also when the
    /// dialog closes without a refresh while the link names what to show again (RefreshOnClose, UpdateOnClose).
    /// </summary>
    public class ModalHyperLink : A
    {
        public ModalHyperLink() : base()
        {
        }
        /// <summary>A link whose content is the text.</summary>
        public ModalHyperLink(string url, string text) : base(url, (object)text)
        {
        }
        /// <summary>A link whose content is the text; or its address, as <see cref="A(string)"/>'s.</summary>
        public ModalHyperLink(string textOrHref) : base(textOrHref)
        {
        }
        /// <summary>A link with the given content (its Href set apart).</summary>
        public ModalHyperLink(params object[] content) : base(content)
        {
        }
        public ModalHyperLink(string href, params object[] content) : base(href, content)
        {
        }
        /// <summary>A link around <paramref name="content"/>; its Href is set afterwards.</summary>
        public ModalHyperLink(ISimpleControl content) : base(null, content)
        {
        }

        public bool RefreshOnClose { get; set; }
        /// <summary>What to show again after the action or dialog (a control or a PartialRenderDirective); the page is reloaded.</summary>
        public object UpdateOnClose { get; set; }
        /// <summary>Size of the dialog in pixels; 0 leaves the default size.</summary>
        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = OpenModalScript(this.ModalWidth, this.ModalHeight, null, this.RefreshOnClose || this.UpdateOnClose != null);
            base.WriteAttributes(writer);
        }

        /// <summary>
        /// The onclick script that opens the link's address in the dialog (0 for the default size), going to
        /// <paramref name="redirectToOnClose"/> when it closes, and reloading this page then when <paramref name="update"/>,
        /// even when the dialog closes without a refresh.
        /// </summary>
        internal static string OpenModalScript(int width, int height, string redirectToOnClose, bool update) =>
            "return PrivobexWeb.openModal(this.href, " + width + ", " + height + ", " + (redirectToOnClose == null ? "null" : "'" + HttpUtility.JavaScriptStringEncode(redirectToOnClose) + "'") + ", null, " + (update ? "true" : "false") + ");";
    }

    /// <summary>
    /// A placeholder filled by posting to an [AjaxMethod] that writes HTML to the response.
    /// </summary>
    public sealed class AjaxDelegateRenderer : Element
    {
        public AjaxDelegateRenderer(Func<HttpContext, Task> method) : base("div")
        {
            this.Url = DynamicHttpHandling.GetJavascriptDataUrl(method);
        }

        public string Url { get; }
        public ISimpleControl LoadingContent { get; set; }
        /// <summary>Values the method reads from the request's query string.</summary>
        public IDictionary<string, string> QueryStringArguments { get; } = new Dictionary<string, string>();

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            var query = string.Join("&", System.Linq.Enumerable.Select(this.QueryStringArguments, a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value ?? string.Empty)));
            this.Attributes["data-ajax-render"] = query.Length == 0 ? this.Url : this.Url + "?" + query;
            base.WriteAttributes(writer);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Controls.Clear();
            this.Controls.Add(this.LoadingContent);
            base.WriteHtml(writer);
        }
    }
}
