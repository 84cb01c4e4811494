/*
 * Administration page listing event occurrences in a table, filtered by an optional application
 * and a row count from the query string. Two dropdowns, keyed to the ApplicationId and Count
 * arguments through a SimpleFilter, set those values. The page then loads the occurrences from the
 * database and adds one row per event, with its date linking to a details modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events
{
    [PageTitle("BuildMaster Events")]
    [CanonicalUrl("/administration/events")]
    [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
    internal sealed class EventsOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<EventsOverviewPage>();
        }

        /// <summary>
        /// Kept as a string because it can hold "all" as well as a number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        protected override void CreateChildControls()
        {
            var tblEvents = new Privobex.Web.Controls.StyledTable(
                new Privobex.Web.Controls.StyledTableHeaderRow(
                    "Date",
                    "Event",
                    "Application",
                    "User"
                )
            ) { ID = "tblEvents" };

            // Offers six fixed sizes plus "all". Each numeric option uses the number's text as its
            // value.
            var ddlCount = new Privobex.Web.Controls.SimpleHtml.Select(
                new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Privobex.Web.Controls.SimpleHtml.Option(n.ToString())),
                new Privobex.Web.Controls.SimpleHtml.Option("all", "all")
            );
            
            // Lists only the applications the current user may administer, preceded by an "any"
            // entry whose empty value means no application filter.
            var ddlApplication = new Privobex.Web.Controls.SimpleHtml.Select(
                new Privobex.Web.Controls.SimpleHtml.Option("any", ""),
                from a in ApplicationCache.GetApplications(false)
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationAdminConfiguration, null, a.Application_Id, null, null)
                select new Privobex.Web.Controls.SimpleHtml.Option(a.Application_Name, a.Application_Id.ToString())
            );

            var filter = new Privobex.Web.Controls.Layout.SimpleFilter(tblEvents) {
                { "ApplicationId", ddlApplication },
                { "Count", ddlCount }
            };

            int? applicationId = this.ApplicationId;

            // Count "all" (case-sensitive) passes null as the limit. Any other value goes through
            // AH.ParseInt, and a null result there falls back to 25.
            IList<EventOccurences_Extended> events = DB.Events_GetEventOccurrences(
                applicationId,
                this.Count == "all" ? (int?)null : AH.ParseInt(this.Count) ?? 25
            );

            foreach (var evt in events)
            {
                // The date links to the event's details modal. A missing description or user shows
                // as empty text, and a missing application shows as "-".
                tblEvents.Rows.Add(
                    new Privobex.Web.Controls.StyledTableRow(
                        new Privobex.Web.Controls.ModalHyperLink {
                            InnerText = WUtil.FormatUtcDateTime(evt.Occurence_Date),
                            Href = EventDetailsPage.BuildUrl(evt.EventOccurence_Id)
                        },
                        (evt.Event_Description ?? ""),
                        (evt.Application_Name ?? "-"),
                        (evt.User_Name ?? "")
                    )
                );
            }

            // The filter goes into the head content, while the dropdowns it reads are placed in
            // the banner sections.
            this.HeadContent.Add(filter);
            this.MainContent.Add(
                new BuildMasterBanner("BuildMaster Events",
                    new Privobex.Web.Controls.Layout.BannerSection("Count:", ddlCount),
                    new Privobex.Web.Controls.Layout.BannerSection("Application:", ddlApplication)
                ) { { "Admin", AdministrationOverviewPage.BuildUrl() } },
                new Privobex.Web.Controls.Layout.ContentContainer(
                    tblEvents
                )
            );
        }
    }

}
