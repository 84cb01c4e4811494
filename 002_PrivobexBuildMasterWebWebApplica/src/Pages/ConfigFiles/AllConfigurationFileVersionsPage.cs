/*
 * Shows the stored versions of one configuration file as a table, newest first, with a row limit
 * and an optional filter on modified instance. CreateChildControls loads the file record, builds
 * the count and instance selectors, and passes the query-string values to GetVersions. GetVersions
 * loads the record again, checks that the user may manage versions for the file's application, and
 * builds one row per version. In each row, the modified instances become links built by
 * CreatePopupHyperlink, and links the user may not follow are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ApplicationCanonicalUrl("/configuration-files/all-versions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageConfigurationFileVersions)]
    internal sealed class AllConfigurationFileVersionsPage : ApplicationSimplePageBase
    {
        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string InstanceName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        public static string BuildUrl(int applicationId, int configurationFileId, string instanceName = null)
        {
            return BuildBaseUrl<AllConfigurationFileVersionsPage>(applicationId, Arg("ConfigurationFileId", configurationFileId), Arg("InstanceName", instanceName));
        }

        protected override void CreateChildControls()
        {
            var configFileInfo = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, (YNIndicator)"Y");
            // First() throws InvalidOperationException if the lookup returns no file row.
            var configurationFile = configFileInfo.ConfigurationFiles_Extended.First();
            // Falls back to the file path when the file has no name.
            this.Title = (configurationFile.ConfigurationFile_Name ?? configurationFile.FilePath_Text) + " Versions";

            var countSelector = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );
            // The "any" option has an empty value, which GetVersions treats as no instance filter.
            // Instances are listed active first, then by display sequence, then by name. Names
            // differing only in case appear once, and the first one in that order is kept.
            var instanceSelector = new Select(
                new Option("any", ""),
                from n in configFileInfo.ConfigurationFileInstances_Extended
                                        .OrderByDescending(i => i.Active_Indicator)
                                        .ThenBy(i => i.Display_Sequence)
                                        .ThenBy(i => i.Instance_Name)
                                        .Select(i => i.Instance_Name)
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                select new Option(n)
            );

            // Count "all" becomes null, so every version is listed. Otherwise the parsed number is
            // used, and 25 is used whenever AH.ParseInt yields null, for example when Count is
            // absent.
            var table = GetVersions(this.ConfigurationFileId, this.InstanceName, (this.Count == "all") ? (int?)null : AH.ParseInt(this.Count) ?? 25);
            var filter = new SimpleFilter(table) { { "Count", countSelector }, { "InstanceName", instanceSelector } };
            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection[]
                    {
                        new BannerSection("Count:", countSelector),
                        new BannerSection("Modified instance:", instanceSelector)
                    }
                )
                {
                    { "Configuration Files", ConfigurationFileOverviewPage.BuildUrl(this.ApplicationId) }
                },
                new ContentContainer(table)
            );
        }
        /// <summary>
        /// Loads the file again from its id and repeats the permission check against the file's own
        /// application. A user without ManageConfigurationFileVersions there gets a
        /// SecurityException instead of a table.
        /// </summary>
        private static StyledTable GetVersions(int configurationFileId, string instanceName = null, int? count = null)
        {
            var configFileInfo = DB.ConfigurationFiles_GetConfigurationFile(configurationFileId, (YNIndicator)"Y");
            var configFile = configFileInfo.ConfigurationFiles_Extended.First();

            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageConfigurationFileVersions, null, configFile.Application_Id, null, null))
                throw new SecurityException();

            var grid = new StyledTable(
                new StyledTableHeaderRow("Version", "Modified Instances", "Notes", "Deployed By", "Date")
            )
            {
                ID = "tblVersions"
            };

            // Group join: each version is paired with its modified-instance rows. A version with
            // no matching rows still appears, with an empty group.
            var versions = from v in configFileInfo.ConfigurationFileVersions_Combined
                           join m in configFileInfo.ConfigurationFileVersions_ModifiedInstances on v.Version_Number equals m.Version_Number into modifiedInstances
                           select new { v, modifiedInstances };
            var docs = from a in versions
                       select new
                       {
                           a,
                           sortedInstances = a.modifiedInstances.OrderBy(i => i.Instance_Name).Select(i => i.Instance_Name).ToList()
                       };
            // The instance filter ignores case, so "Prod" matches a version that modified "prod".
            // Versions are ordered by number, highest first.
            var filtered = from a in docs
                           where string.IsNullOrEmpty(instanceName) || a.sortedInstances.Contains(instanceName, StringComparer.OrdinalIgnoreCase)
                           orderby a.a.v.Version_Number descending
                           select new VersionInfo
                           {
                               Number = a.a.v.Version_Number,
                               Instances = a.sortedInstances.Join(
                                   configFileInfo.ConfigurationFileInstances_Extended,
                                   m => m,
                                   i => i.Instance_Name,
                                   (m, i) => i,
                                   StringComparer.OrdinalIgnoreCase
                               ),
                               Notes = a.a.v.VersionNotes_Text,
                               UserName = a.a.v.Version_CreatedBy_User_Name,
                               Date = a.a.v.Version_CreatedOn_Date
                           };
            // Take runs after the descending sort, so a count of 25 keeps the 25 newest versions.
            if (count != null)
                filtered = filtered.Take(count.Value);
            foreach (var version in filtered)
            {
                // Hidden links are removed before the ", " separators are inserted, so no stray
                // commas remain. If nothing is left, the cell shows "(none)".
                var links = AhControls.Interleave(version.Instances.Select(i => CreatePopupHyperlink(i, version)).Where(h => h.Visible), () => new LiteralHtml(", ")).ToArray();
                grid.Rows.Add(
                    new StyledTableRow(
                        version.Number,
                        new StyledTableCell(links.Length == 0 ? (object)new I("(none)") : links),
                        AH.CoalesceString(version.Notes, "-"),
                        version.UserName,
                        WUtil.FormatUtcDateTime(version.Date)
                    )
                );
            }
            // The header row counts as one, so a count of 1 means no version rows were added.
            if (grid.Rows.Count == 1)
                grid.Rows.Add(new StyledTableRow(new StyledTableCell("There are no versions to display.") { ColumnSpan = 5 }));
            return grid;
        }

        private static PopupHyperlink CreatePopupHyperlink(ConfigurationFileInstances_Extended i, VersionInfo version)
        {
            // Any version after the first links to a comparison with the version before it for the
            // same instance, for example 4 against 5. Version 1 has nothing earlier, so it links
            // to a plain view of that version.
            if (version.Number > 1)
            {
                var prev = new PopupHyperlink
                {
                    InnerText = i.Instance_Name,
                    Href = CompareConfigurationFileVersionsPage.BuildUrl(i.ConfigurationFile_Id, i.Instance_Name, version.Number - 1, i.Instance_Name, version.Number)
                };
                // Visibility is checked against the instance's application and environment, so one
                // row can show links for some instances and hide others.
                prev.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewConfigurationFiles, null, i.Application_Id, i.Environment_Id, null);
                return prev;
            }
            else
            {
                var config = new PopupHyperlink
                {
                    InnerText = i.Instance_Name,
                    Href = ViewConfigurationFilePage.BuildUrl(i.ConfigurationFile_Id, i.Instance_Name, version.Number)
                };
                config.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewConfigurationFiles, null, i.Application_Id, i.Environment_Id, null);
                return config;
            }
        }

        /// <summary>
        /// One table row's data. Instances is left as a deferred LINQ query and is only evaluated
        /// when the links are built.
        /// </summary>
        private sealed class VersionInfo
        {
            public int Number { get; set; }
            public IEnumerable<ConfigurationFileInstances_Extended> Instances { get; set; }
            public string Notes { get; set; }
            public string UserName { get; set; }
            public DateTime? Date { get; set; }
        }
    }
}
