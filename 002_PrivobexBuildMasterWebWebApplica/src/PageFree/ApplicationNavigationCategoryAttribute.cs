/*
 * Marks a page class with the application navigation section the navigation bar selects for it.
 * Because the attribute is inherited and single-use, a page has at most one, possibly taken from
 * its base class.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    /// <summary>The section of the application navigation that a page belongs to.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class ApplicationNavigationCategoryAttribute : Attribute
    {
        public ApplicationNavigationCategoryAttribute(PrimaryApplicationNavigationCategory category)
        {
            this.Category = category;
        }

        public PrimaryApplicationNavigationCategory Category { get; }
    }
}
