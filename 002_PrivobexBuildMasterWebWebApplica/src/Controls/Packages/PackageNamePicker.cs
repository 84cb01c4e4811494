/*
 * Text input that suggests package names from the package source chosen in a paired
 * PackageSourcePicker, searching that source's feed for the typed term and returning the full
 * names sorted.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Packages;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages
{
    internal sealed class PackageNamePicker : AhTextInput, IMandatoryClientIdPolicyContainer
    {
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public string PackageName
        {
            get { return this.Value; }
            set { this.Value = value; }
        }

        public PackageNamePicker(PackageSourcePicker picker)
        {
            this.GetAutoCompleteValues = async (term, context) =>
            {
                // The source id comes from the posted form under the picker's key, not from the
                // picker's own state, so suggestions follow the current unsaved selection; an
                // unparsable id or an id matching no source yields no suggestions.
                var packageSourceId = AH.ParseInt(context.Request.Form[picker.Key]);
                if (packageSourceId == null)
                    return Enumerable.Empty<string>();

                var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo.Id == packageSourceId);
                if (source == null)
                    return Enumerable.Empty<string>();

                var client = new ProGetClient(source);

                var results = await client.UpackFeed.SearchPackagesAsync(term);

                return results.Select(p => p.FullName.ToString()).OrderBy(s => s);
            };
        }
    }
}
