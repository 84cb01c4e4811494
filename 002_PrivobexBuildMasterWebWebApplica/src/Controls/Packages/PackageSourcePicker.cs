/*
 * Drop-down of package sources, led by a "Select..." entry with an empty value, listing each
 * source by qualified name with its id as value; a source named "Templates" in any case is left
 * out unless built-in sources are included.
 */
using System;
using System.Linq;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages
{
    public class PackageSourcePicker : SelectList
    {
        public PackageSourcePicker(int? packageSourceId = null, bool includeBuiltIn = false)
        {
            this.PackageSourceId = packageSourceId;
            // Must be set before the query below, whose filter reads this property when AddRange
            // enumerates it.
            this.IncludeBuiltInSources = includeBuiltIn;

            this.Items.Add(new SelectListItem("Select...", ""));
            this.Items.AddRange(
                from s in SDK.GetPackageSources()
                where IncludeBuiltInSources || !s.ResourceInfo.Name.Equals("Templates", StringComparison.OrdinalIgnoreCase)
                select new SelectListItem(s.ResourceInfo.QualifiedName, s.ResourceInfo.Id.ToString())
            );
        }

        public int? PackageSourceId
        {
            get { return AH.ParseInt(this.SelectedValue); }
            // Null maps to the empty value, which selects the "Select..." entry.
            set { this.SelectedValue = value == null ? string.Empty : value.ToString(); }
        }
        public bool IncludeBuiltInSources { get; set; }
    }
}
