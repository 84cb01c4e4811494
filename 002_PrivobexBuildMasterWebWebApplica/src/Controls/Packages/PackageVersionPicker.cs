/*
 * Text input that suggests versions of the package named in a paired PackageNamePicker, from the
 * source chosen in a PackageSourcePicker. Both are read from the posted form, so suggestions track
 * what the user has entered but not saved. Versions come back newest first and are narrowed to
 * those starting with the typed text.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Packages;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.UPack;
using Privobex.UPack.Net;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages
{
    internal sealed class PackageVersionPicker : AhTextInput, IMandatoryClientIdPolicyContainer
    {
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public string PackageVersion
        {
            get { return this.Value; }
            set { this.Value = value; }
        }

        public PackageVersionPicker(PackageSourcePicker sourcePicker, PackageNamePicker namePicker)
        {
            this.Placeholder = "latest";
            this.GetAutoCompleteValues = async (term, context) =>
            {
                var packageSourceId = AH.ParseInt(context.Request.Form[sourcePicker.Key]);
                var packageName = context.Request.Form[namePicker.Key];
                // Both a source id and a non-blank package name are needed; otherwise there are no
                // suggestions.
                if (packageSourceId == null || string.IsNullOrWhiteSpace(packageName))
                    return Enumerable.Empty<string>();

                var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo.Id == packageSourceId);
                if (source == null)
                    return Enumerable.Empty<string>();

                var client = new ProGetClient(source);

                // Asks the feed for at most 100 versions of the parsed package id.
                var results = await client.UpackFeed.ListPackageVersionsAsync(UniversalPackageId.Parse(packageName), false, 100);

                // Ordering uses the version values before they become text, then a
                // case-insensitive prefix filter applies; e.g. term "1.2" keeps "1.2.10" and
                // "1.2.0" but drops "2.0.0", and an empty term keeps all.
                return results.OrderByDescending(v => v.Version)
                    .Select(v => new { ver = v, text = v.Version.ToString() })
                    .Where(a => string.IsNullOrEmpty(term) || a.text.StartsWith(term, System.StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.text);
            };
        }
    }
}
