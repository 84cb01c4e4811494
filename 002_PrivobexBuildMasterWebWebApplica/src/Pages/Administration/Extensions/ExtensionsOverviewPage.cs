/*
 * Builds the extensions administration page and the Ajax endpoint behind it. The page renders at
 * once with the locally installed, non-core extensions and passes them to a client-side script,
 * which can call GetExtensionsAsync for feed data. That method matches installed extensions to the
 * update feed's entries by name, ignoring spaces and case. From that match it reports latest
 * versions, available updates and extensions not yet installed. ExtensionJsonData shapes each
 * entry for the script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Den;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions")]
    [PageTitle("Extensions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class ExtensionsOverviewPage : BuildMasterSimplePage
    {            
        /// <summary>
        /// Installed extensions with these exact names are left out of the installed lists; the
        /// array's default Contains makes the check case-sensitive.
        /// </summary>
        private static readonly string[] CoreExtensionNames = new[] { "BuildMaster Core Extensions", "BuildMaster Core Library", "Privobex.BuildMaster" };
        private static readonly Version MinimumProductVersion = new Version(6, 0);
        private static readonly string ProductLogoUrl = "/Resources/Images/Layout/logo.svg";
        private static readonly string ProductCode = "BM";

        private static string ExtensionsUrl => BuildMasterConfig.Extensions.UpdateFeedUrl;

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // Opening this page switches off the extensions reminder setting.
            BuildMasterConfig.Extensions.ShowReminder = false;

            // Built without feed entries, so the first render has no latest versions or update
            // flags.
            var installedExtensions = ExtensionsManager.GetExtensions().Where(e => !CoreExtensionNames.Contains(e.Name)).OrderBy(e => e.Name).Select(e => new ExtensionJsonData(null, e)).ToList();
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExtensionsOverviewPage.Init",
                        GetInputArguments = c => new
                        {
                            urlGetExtensions = Ajax.GetUrl(new Func<Task<object>>(GetExtensionsAsync)),
                            containerId = c.ID,
                            extensions = installedExtensions,
                            productCode = ProductCode,
                            productLogoUrl = ProductLogoUrl
                        },
                        AdditionalDependencies =
                        {
                            Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_modal,
                            new Privobex.Web.ClientResources.JavascriptResource("/resources/Scripts/urls.js")
                        }
                    },
                    new TitledContainer("Create Your Own Extension", new P("Check out the ", PrivobexDocsLink.ExtendingBuildMaster("Writing a Simple Operation Using the Privobex SDK"), " tutorial to learn how to extend BuildMaster and add your own Operations, Variable Functions, and more."))
                )
            );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        public static async Task<object> GetExtensionsAsync()
        {
            try
            {
                var productDownloadClient = new PrivobexDenClient(ExtensionsUrl);

                // Uses the space- and case-insensitive comparer, so an installed "Foo Bar" hides a
                // feed entry titled "foobar" from the available list.
                var installedExtensions = ExtensionsManager.GetExtensions()
                    .Where(e => !CoreExtensionNames.Contains(e.Name))
                    .Select(e => e.Name)
                    .ToHashSet(ExtensionNameComparer.IgnoreSpaces);

                var productDownloads = await productDownloadClient.GetExtensionsAsync();
                string productDownloadWarning = null;

                // Keyed by feed Title with the same comparer. Two titles that are equal once
                // spaces and case are ignored make ToDictionary throw, and the catch below turns
                // that into an error message.
                var availableExtensions = productDownloads.ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);
                return new
                {
                    installed = ExtensionsManager.GetExtensions()
                        .Where(e => !CoreExtensionNames.Contains(e.Name))
                        .OrderBy(e => e.Name)
                        .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e)),

                    available = availableExtensions.Values
                        .Where(e => !installedExtensions.Contains(e.Title))
                        .OrderBy(e => e.Title)
                        .Select(e => new ExtensionJsonData(e, null)),

                    installWarning = productDownloadWarning
                };
            }
            catch (Exception ex)
            {
                // A failure, such as an unreachable feed, comes back as an object with only
                // errorMessage rather than as an exception.
                return new { errorMessage = "There was an error contacting the extension gallery: " + ex.Message };
            }
        }

        /// <summary>
        /// Yields one warning when the set, using its own comparer, holds no "PrivobexCore" name,
        /// and nothing otherwise.
        /// </summary>
        private static IEnumerable<string> GetExtensionsWarnings(HashSet<string> installedExtensions)
        {
            if (!installedExtensions.Contains("PrivobexCore"))
                yield return "The PrivobexCore extension was not loaded, most functionality will be missing. You can download the latest version below or online from the Privobex Den.";
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.css"));
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/extensions/extensionsoverviewpage.cs.js"));
            if (IsDarkModeEnabled)
                this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.darkmode.css"));
        }

        /// <summary>
        /// Flattens an installed extension, a feed entry or both into the lowercase properties the
        /// script reads; either argument may be null.
        /// </summary>
        private sealed class ExtensionJsonData
        {
            public ExtensionJsonData(PrivobexDenExtension available, PrivobexExtension installed)
            {
                // Prefers the installed name, then the feed title. The file-name fallback is used
                // only when both are null, and with no installed extension it receives
                // "(unknown)".
                this.name = installed?.Name ?? available?.Title ?? PathEx.GetFileName(installed?.Path ?? "(unknown)");
                // With no feed entry, this is the installed name with spaces removed, so "My
                // Extension" becomes "MyExtension"; with neither argument it is null.
                this.denName = available?.Name ?? installed?.Name.Replace(" ", string.Empty);
                this.icon = installed?.IconUrl ?? available?.IconUrl;
                this.latestVersion = available?.Version?.ToString();
                this.description = AH.CoalesceString(installed?.Description, available?.Description, new[] { installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message });

                if (installed != null)
                {
                    // The installed version is set only for a loaded assembly. updateAvailable
                    // also needs a feed entry and is true only for a strictly higher feed version:
                    // 2.1 over 2.0 gives true, 2.0 over 2.0 gives false.
                    if (installed.Assembly != null)
                    {
                        this.installedVersion = installed.Version.ToString();

                        if (available != null)
                        {
                            this.updateAvailable = available.Version > installed.Version;
                        }
                    }
                    if (installed.LoadResult != null)
                    {
                        // With no load result, loaded stays false.
                        this.loaded = installed.LoadResult.Loaded;
                    }
                }
            }

            public string name { get; }
            public string denName { get; }
            public string icon { get; }
            public string installedVersion { get; }
            public string latestVersion { get; }
            public bool updateAvailable { get; }
            public bool loaded { get; }
            public string description { get; }

            /// <summary>
            /// Returns null for null; otherwise it keeps major, minor and build and drops the
            /// revision.
            /// </summary>
            private static ExtensionVersion Convert(Version v)
            {
                if (v == null)
                    return null;
                return new ExtensionVersion(v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// Removes only space characters, then compares ordinally ignoring case, so "Privobex Core"
        /// equals "privobexcore", while tabs and other whitespace still count.
        /// </summary>
        private sealed class ExtensionNameComparer : IEqualityComparer<string>
        {
            public static IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer();
            public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", string.Empty), y?.Replace(" ", string.Empty));
            public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", string.Empty));
        }
    }
}
