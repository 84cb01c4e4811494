// Replacement for the outside Privobex.Web library: the routing and page attributes read by
// PageFreeHandler and SimplePageBase.
using System;

namespace Privobex.Web.PageFree
{
    /// <summary>The handler's URL (path); the one BuildUrl writes.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CanonicalUrlAttribute : Attribute
    {
        public CanonicalUrlAttribute(string url) => this.Url = url;
        public string Url { get; }
    }

    /// <summary>Another URL the handler also answers.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class AlternateUrlAttribute : Attribute
    {
        public AlternateUrlAttribute(string url) => this.Url = url;
        public string Url { get; }
        public bool CopyQueryString { get; set; }
        public RedirectType RedirectType { get; set; }
    }

    /// <summary>
    /// URLs matching <see cref="FullExpression"/> (named groups set the properties of the same
    /// name); <see cref="RootUrl"/>, when set, is also answered as a plain path and is the URL
    /// BuildUrl writes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class RegexUrlAttribute : Attribute
    {
        public RegexUrlAttribute()
        {
        }
        public RegexUrlAttribute(string expression) => this.Expression = expression;
        /// <summary>URLs made of <paramref name="rootUrl"/> followed by text matching <paramref name="rest"/>.</summary>
        public RegexUrlAttribute(string rootUrl, string rest)
        {
            this.RootUrl = rootUrl;
            this.Expression = "^" + System.Text.RegularExpressions.Regex.Escape(rootUrl) + "(?:" + rest + ")$";
        }

        public string Expression { get; set; }
        public string RootUrl { get; set; }
        public virtual string FullExpression => this.Expression;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class PageTitleAttribute : Attribute
    {
        public PageTitleAttribute(string title) => this.Title = title;
        public string Title { get; }
    }

    /// <summary>The page is shown in a modal dialog (no navigation bars).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ModalPageAttribute : Attribute
    {
        public int Height { get; set; }
        public int Width { get; set; }
        public int MinimumHeight { get; set; }
        public int MinimumWidth { get; set; }
    }

    /// <summary>The handler can be reached by a signed-out user (informational; the module decides by URL).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class AuthenticationNotRequiredAttribute : Attribute
    {
    }
}
