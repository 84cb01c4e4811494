// Replacement for the outside Privobex.Web library: info blocks, styled tables, script helpers
// and action links.
using System;
using System.Collections.Generic;
using System.IO;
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
        Failed,
        Complete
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
        public static InfoBlock Pending(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Pending };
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

    public class StyledTable : Element
    {
        public StyledTable(params object[] content) : base("table", content)
        {
            this.Classes.Add("styled-table");
        }

        public ControlCollection Rows => this.Controls;
    }

    public class StyledTableRow : Element
    {
        /// <summary>Each item of content that is not already a cell becomes one cell.</summary>
        public StyledTableRow(params object[] content) : base("tr")
        {
            foreach (var c in content ?? new object[0])
                this.Controls.Add(c is StyledTableCell || c is Td || c is Th ? (ISimpleControl)c : new StyledTableCell(c));
        }

        public ControlCollection Cells => this.Controls;
    }

    public class StyledTableHeaderRow : Element
    {
        public StyledTableHeaderRow(params string[] headings) : base("tr")
        {
            foreach (var h in headings)
                this.Controls.Add(new Th(h));
        }
    }

    public class StyledTableCell : Element
    {
        public StyledTableCell(params object[] content) : base("td", content)
        {
        }

        public int? Width
        {
            get => AH.ParseInt(this.Attributes.TryGetValue("width", out var w) ? w : null);
            set => this.Attributes["width"] = value?.ToString();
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

    public static class JavaScript
    {
        /// <summary>Writes the value as JSON (safe inside a script element).</summary>
        public static void WriteJson(TextWriter writer, object value)
        {
            writer.Write(JsonConvert.SerializeObject(value, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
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
        public static ActionHandlerDirective CreateAsync(Func<Task> method) => new ActionHandlerDirective(method);
        public static ActionHandlerDirective CreateAsync<T>(Func<T, Task> method, T arg) => new ActionHandlerDirective(method, arg);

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

        public ActionHandlerDirective Action { get; }
        public string ConfirmationMessage { get; set; }
        public bool RefreshOnClose { get; set; }
        public ISimpleControl UpdateOnClose { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Action.WriteDataAttributes(this);
            this.Attributes["onclick"] = "return PrivobexWeb.action(this);";
            if (this.ConfirmationMessage != null)
                this.Attributes["data-confirm"] = this.ConfirmationMessage;
            base.WriteAttributes(writer);
        }
    }

    public class ActionButtonLink : ActionHyperLink
    {
        public ActionButtonLink(ActionHandlerDirective action, params object[] content) : base(action, content)
        {
            this.Classes.Add("button");
        }
    }

    /// <summary>A link that opens its URL in a modal dialog (an iframe); closing it reloads this page.</summary>
    public class ModalHyperLink : A
    {
        public ModalHyperLink() : base()
        {
        }
        public ModalHyperLink(string href, params object[] content) : base(href, content)
        {
        }

        public bool RefreshOnClose { get; set; }
        public ISimpleControl UpdateOnClose { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = "return PrivobexWeb.openModal(this.href);";
            base.WriteAttributes(writer);
        }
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

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["data-ajax-render"] = this.Url;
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
