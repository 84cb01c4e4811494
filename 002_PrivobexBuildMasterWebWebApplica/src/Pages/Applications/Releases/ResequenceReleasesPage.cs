/*
 * Lists an application's releases in a table whose rows can be dragged into a new order, and saves
 * each move through an AJAX handler. ReleaseResequenceTable fills a SortableStyledTable with one
 * row per release, keyed by release number, and hands it the ResequenceRelease delegate. When the
 * table renders, it emits a jQuery call that passes the plugin the delegate's handler URL, the row
 * identifiers, the application id and the drag-handle selector. For each move, the handler reads
 * the moved and swapped ids from the request through SortableStyledTableArgs and gives the moved
 * release the swapped release's sequence number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases
{
    [CanonicalUrl("/releases/resequence")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleasesRelease)]
    [PageTitle("Resequence Releases")]
    internal sealed class ResequenceReleasesPage : BuildMasterSimplePage, IApplicationHandler
    {
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(int applicationId)
        {
            return BuildUrlBase<ResequenceReleasesPage>(applicationId);
        }
        protected override void CreateChildControls()
        {
            // The warning sits above the table because moving a row changes stored sequence
            // numbers, not only the display order.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId.Id, this.Title)
                {
                    { "Releases", ListReleasesPage.BuildUrl(this.ApplicationId) }
                },
                new ContentContainer(
                    InfoBox.Warning(
                        new P(
                            new B("Resequence Warning:"),
                            " In addition to changing the display ordering, resequencing releases can alter the behavior of configuration file deployments and change script execution order." +
                            " If this application has had existing configuration file or change script deployments, use caution when resequencing releases."
                        )
                    ),
                    new ReleaseResequenceTable(this.ApplicationId.Id, ResequenceRelease)
                )
            );
        }

        /// <summary>
        /// Reached by the sortable script after a drop; the secured task is checked on this AJAX
        /// call as well as on the page.
        /// </summary>
        [AjaxMethod, WriteExceptionsAsText]
        [SecuredTaskRequired(BuildMasterSecuredTask.ReleasesRelease)]
        private static void ResequenceRelease(HttpContext context)
        {
            // Wraps the request; each property reads its request value when it is accessed, so a
            // missing value fails only at that point.
            var args = SortableStyledTableArgs.Parse(context);
            try
            {
                var primaryId = args.Id;
                var swappedId = args.SwappedId;
                // The swapped release is loaded only for its sequence number, which the moved
                // release then takes; for example, dropping 1.2 onto the row of 1.0, which has
                // sequence 1, resequences 1.2 to 1.
                var swappedRelease = DB.Releases_GetReleaseSlim(args.ApplicationId, swappedId);
                DB.Releases_ResequenceRelease(args.ApplicationId, primaryId, swappedRelease.Release_Sequence);
            }
            catch (Exception ex)
            {
                // Rewraps any failure with both ids and the slot index, so the message names the
                // move that failed; the original exception stays as the inner exception.
                throw new Exception(
                    string.Format(
                        "An unexpected error occurred while trying to resequence Release {0} to Release {1} (in slot {2}): {3}.",
                        args.Id,
                        args.SwappedId,
                        args.Index,
                        ex.Message
                    ),
                    ex
                );
            }
        }
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/releases/resequencereleasespage.cs.css"));
        }

        /// <summary>
        /// Builds the sortable table for one application; the resequence delegate becomes the
        /// endpoint whose URL is handed to the client script.
        /// </summary>
        private sealed class ReleaseResequenceTable : SimplePageControl
        {
            public ReleaseResequenceTable(int applicationId, Action<HttpContext> resequence)
            {
                if (resequence == null)
                    throw new InvalidOperationException("A resequence action is required.");

                // AjaxData is emitted verbatim inside an object literal, so application 7 yields
                // ajaxData: {applicationId: 7}.
                var table = new SortableStyledTable {
                    MakeSortableDelegate = resequence,
                    HandleSelector = "p.handle",
                    AjaxData = "applicationId: " + applicationId
                };
                // The blank last header heads the column of move handles.
                table.Rows.Add(
                    new StyledTableHeaderRow(
                        "Release Number",
                        "Release Name",
                        "Status",
                        "Created Date",
                        string.Empty
                    )
                );

                var releases = DB.Releases_GetReleases(applicationId);
                // With no releases, a single placeholder row spans all five columns; because
                // AddRow is never called, no identifiers are registered and the script gets no
                // identifiers option.
                if (releases.Count == 0)
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell("There are no releases of this application.") { ColumnSpan = 5 }
                        )
                    );
                }
                else
                {

                    foreach (var release in releases)
                    {
                        // The first argument is the row identifier, which is the release number,
                        // not the numeric release id. Status names map to block styles: Active to
                        // Information, Deployed to Success, Cancelled to Error, and anything else
                        // to Secondary.
                        table.AddRow(
                            release.Release_Number,
                            new SecuredLink {
                                    Text = release.Release_Number,
                                    NavigateUrl = ReleaseOverviewPage.BuildUrl( release.Application_Id, release.Release_Id),
                                    Tasks = new[] { BuildMasterSecuredTask.ReleasesViewRelease },
                                    ApplicationId = release.Application_Id
                            },
                            release.Release_Name,
                            new InfoBlock(release.ReleaseStatus_Name)
                            {
                                BlockType = release.ReleaseStatus_Name.Switch<string, InfoBlockType>()
                                    .Case("Active", InfoBlockType.Information)
                                    .Case("Deployed", InfoBlockType.Success)
                                    .Case("Cancelled", InfoBlockType.Error)
                                    .Default(InfoBlockType.Secondary)
                                    .End(),
                                Solid = false
                            },
                            WUtil.FormatUtcDateTime(release.CreatedOn_Date),
                            new ActionButtonContainer(new P(new Img("/resources/images/icons/move.svg")) { Class = "handle", IsIdRequired = false })
                        );
                    }
                }

                this.Controls.Add(table);
            }
        }
        /// <summary>
        /// Extends StyledTable with a map from each added row to its identifier and, after the
        /// table's own HTML, a script that makes the rows sortable.
        /// </summary>
        private class SortableStyledTable : StyledTable
        {
            /// <summary>
            /// Keyed by row object; rows added straight to Rows, such as the header or the
            /// placeholder, have no entry.
            /// </summary>
            private Dictionary<StyledTableRow, string> rowIdentifiers = new Dictionary<StyledTableRow, string>();

            public SortableStyledTable()
            {
                // An id is needed because the generated script selects the table by '#' plus ID.
                this.IsIdRequired = true;
            }

            protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
            {
                // Registers the inedobm_sortableex client resource, which matches the plugin
                // method that the generated script calls.
                return new[] { ControlResources.inedobm_sortableex };
            }

            /// <summary>
            /// Adds a data row and records its identifier; Dictionary.Add cannot collide here
            /// because each call creates a new row.
            /// </summary>
            public void AddRow(
                string rowId,
                params object[] cells
            ) {
                var row = new StyledTableRow(cells);
                this.Rows.Add(row);
                this.rowIdentifiers.Add(row, rowId);
            }
            /// <summary>
            /// Runs the given setup on this table and returns the table, so it can be configured
            /// inside an expression.
            /// </summary>
            public SortableStyledTable Set(Action<SortableStyledTable> del)
            {
                del(this);
                return this;
            }

            /// <summary>
            /// The handler run for each move; WriteHtml requires it and turns it into the URL
            /// passed to the script.
            /// </summary>
            public Action<HttpContext> MakeSortableDelegate { get; set; }
            public string AjaxData { get; set; }
            /// <summary>
            /// When true, the last row stays fixed: it gets no identifier, and the items selector
            /// skips the last child.
            /// </summary>
            public bool ExcludeLastRow { get; set; }
            public string HandleSelector { get; set; }
            private StyledTableRow LastRow
            {
                get
                {
                    return (StyledTableRow)this.Rows.LastOrDefault();
                }
            }

            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                // Checked before any HTML is written, so a missing delegate produces no partial
                // table.
                if (this.MakeSortableDelegate == null)
                    throw new InvalidOperationException("MakeSortableDelegate must be set.");

                base.WriteHtml(writer);

                new RenderJQueryDocReadyDelegator(
                    w =>
                    {
                        string options = string.Empty;
                        // Identifiers are listed in row order with header rows skipped, so each
                        // array index lines up with a row's position among the sortable rows.
                        if (this.rowIdentifiers.Count > 0)
                        {
                            options += "identifiers: [";
                            var rows = new List<StyledTableRow>();
                            foreach (StyledTableRow tr in this.Rows)
                            {
                                if (tr is StyledTableHeaderRow)
                                    continue;

                                if (!this.ExcludeLastRow || tr != this.LastRow)
                                    rows.Add(tr);
                            }
                            foreach (var r in rows)
                            {
                                // A row without a recorded id contributes null, which keeps the
                                // positions aligned.
                                if (this.rowIdentifiers.ContainsKey(r))
                                    options += "'" + PrivobexLib.Util.JavaScript.JsonEncode(this.rowIdentifiers[r]) + "'";
                                else
                                    options += "null";

                                // A comma follows each entry except the one for the table's last
                                // row.
                                if (r != this.LastRow)
                                    options += ",";
                            }
                            options += "]";
                        }

                        if (!string.IsNullOrEmpty(AjaxData))
                        {
                            options = PrivobexLib.Util.ConcatNE(options, ",");
                            options += "ajaxData: {" + this.AjaxData + "}";
                        }

                        options = PrivobexLib.Util.ConcatNE(options, ",");
                        // tr:has(td) limits the items to body rows that hold data cells;
                        // ExcludeLastRow appends :not(:last-child) so the last row cannot be
                        // dragged.
                        options += "items: 'tbody tr:has(td)" + (this.ExcludeLastRow ? ":not(:last-child)" : "") + "'";

                        if (this.HandleSelector != null)
                        {
                            options = PrivobexLib.Util.ConcatNE(options, ",");
                            options += string.Format("handle: '{0}'", HandleSelector);
                        }

                        // For a table with ID t1, this writes
                        // $('#t1').inedobm_sortableex('url',{options}); the doubled braces emit
                        // the literal braces around the options. The URL is the delegate's handler
                        // URL with the current page's query string appended, encoded as a
                        // JavaScript string.
                        w.Write(
                            "$('#{0}').inedobm_sortableex('{1}',{{{2}}});",
                            this.ID,
                            HttpUtility.JavaScriptStringEncode(this.ResolveUrl(DynamicHttpHandling.GetProcessRequestDelegateUrl(this.MakeSortableDelegate)) + this.Context.Request.Url.Query),
                            options
                        );
                    }
                ).WriteHtml(writer);
            }

            /// <summary>
            /// Returns the URL exactly as GetProcessRequestDelegateUrl produced it.
            /// </summary>
            protected string ResolveUrl(string url)
            {
                return url;
            }

            /// <summary>
            /// Taken from the hosting page, so it works only once the control belongs to a page.
            /// </summary>
            protected HttpContext Context
            {
                get { return this.Page.Context; }
            }

            protected void RenderControl(SlimHtmlTextWriter writer)
            {
                this.WriteHtml(writer);
            }
        }
        /// <summary>
        /// A typed view over the request sent for a move; it holds only the context and reads each
        /// value when it is accessed.
        /// </summary>
        internal sealed class SortableStyledTableArgs
        {
            private HttpContext context;

            public static SortableStyledTableArgs Parse(HttpContext context)
            {
                return new SortableStyledTableArgs(context);
            }

            private SortableStyledTableArgs(HttpContext context)
            {
                this.context = context;
            }

            public HttpContext Context
            {
                get { return this.context; }
            }

            public string Id
            {
                get { return this.Context.Request["id"]; }
            }

            public string SwappedId
            {
                get { return this.Context.Request["swappedId"]; }
            }

            /// <summary>
            /// int.Parse throws if idx is missing or is not an integer.
            /// </summary>
            public int Index
            {
                get { return int.Parse(this.Context.Request["idx"]); }
            }

            /// <summary>
            /// The ParseInt extension turns the value into a nullable int, which is passed as is to
            /// the release queries.
            /// </summary>
            public int? ApplicationId
            {
                get { return Context.Request["applicationId"].ParseInt(); }
            }
        }
    }
}
