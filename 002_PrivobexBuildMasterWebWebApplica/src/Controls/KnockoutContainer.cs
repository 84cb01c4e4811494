using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using static Privobex.PrivobexLib.Util;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Defines a container containing a javascript application written for the Knockout.js library.
    /// </summary>
    /// <remarks>
    /// The expected output for a KnockoutContainer is:
    /// 
    /// ```html
    /// <div id="<ClientID>">
    ///     <!-- GENERATE TEMPLATES HERE -->
    /// </div>
    /// ```
    /// </remarks>
    internal class KnockoutContainer : Element, IMandatoryClientIdPolicyContainer
    {
        private Type componentType;

        /// <summary>
        /// A null page yields a null type, which the other constructor rejects.
        /// </summary>
        public KnockoutContainer(BuildMasterSimplePage page)
            : this(page?.GetType())
        {
        }
        public KnockoutContainer(Type componentType)
            : base("uninclused")
        {
            if (componentType == null)
                throw new ArgumentNullException(nameof(componentType));

            this.componentType = componentType;
            // The default view model name comes from the type name, e.g. a type named ReleasePage
            // gives "ReleasePageViewModel".
            this.ViewModelName = componentType.Name + "ViewModel";
        }

        /// <summary>
        /// Gets the additional client resources required by the application.
        /// </summary>
        public ICollection<ClientResource> AdditionalDependencies { get; } = new List<ClientResource>();
        /// <summary>
        /// Gets the javascript entry point for the application.
        /// </summary>
        public string EntryPoint { get; set; }
        /// <summary>
        /// Gets the name of the view model when <see cref="EntryPoint"/> is not set.
        /// </summary>
        public string ViewModelName { get; set; }
        /// <summary>
        /// Gets the object that is serialized to JSON and passed either to <see cref="EntryPoint"/> or to the view model constructor, depending on which is set.
        /// </summary>
        public object InputArguments { get; set; }
        /// <summary>
        /// Gets a delegate returning the object that is serialized to JSON and passed either to <see cref="EntryPoint"/> or to the view model constructor. Takes precedence over <see cref="InputArguments"/>.
        /// </summary>
        public Func<KnockoutContainer, object> GetInputArguments { get; set; }

        /// <summary>
        /// The ID is always required because the generated script looks the element up by ID.
        /// </summary>
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibWebCR.jquery;
            yield return PrivobexLibWebCR.knockout;

            foreach (var dependency in this.AdditionalDependencies)
                yield return dependency;

            var src = this.componentType.GetResourcePath();
            // Appending the product version changes the script URL whenever the version changes.
            yield return new JavascriptResource(src + ".js?" + SDK.ProductVersion);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // An invisible container writes nothing, including the script.
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID);

            // The template is an embedded .html resource at the same resource path as the .js
            // file. It is copied unchanged into the div.
            var template = new ClientResource(this.componentType.Assembly, this.componentType.GetResourcePath() + ".html");
            using (var stream = template.Open(this.Page.ClientResourceManager))
            using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
            {
                reader.CopyTo(writer);
            }

            writer.WriteEndTag();

            writer.Write("<script type=\"text/javascript\">");
            // Runs on document ready, so the template markup and the scripts above are in place
            // first.
            writer.Write("$(function(){");
            // EntryPoint takes precedence over ViewModelName. If both are empty, the ready handler
            // runs nothing.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write('(');
                // The GetInputArguments delegate wins over InputArguments. Its result is
                // serialized to JSON as the single argument.
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new " + this.ViewModelName + "(");
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                // Binding is limited to this container's element, so several containers on one
                // page don't bind each other's templates. The ID is emitted as a quoted,
                // JavaScript-encoded string.
                writer.Write("), document.getElementById(" + HttpUtility.JavaScriptStringEncode(this.ID, true) + "));");
            }
            writer.Write("});");
            writer.Write("</script>");
        }
    }
}
