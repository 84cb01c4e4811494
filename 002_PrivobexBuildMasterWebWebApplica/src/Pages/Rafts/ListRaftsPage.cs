/*
 * Administration page that lists every raft stored in the database, one row each, with an edit
 * link, the raft's description or the error from reading its configuration, and browse, export and
 * delete actions. A nested handler streams one raft as a zip download. It accepts either a
 * signed-in user with ManageGlobalResources or HTTP Basic credentials for a user holding that
 * privilege. deserializeSafe converts a stored row into a repository object and reports failures
 * as values. The page shows a warning when the only raft is the default one, and an error when no
 * default raft exists.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [CanonicalUrl("/rafts")]
    [PageTitle("Rafts Overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageGlobalResources)]
    internal sealed class ListRaftsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Authentication is not required by the framework for this handler; ProcessRequestAsync
        /// performs its own privilege check before writing anything.
        /// </summary>
        [CanonicalUrl("/handlers/download-raft")]
        [AlternateUrl("/api/rafts/download")]
        [AuthenticationNotRequired]
        private sealed class DownloadRaftHandler : SimpleAsyncHandler
        {
            [IdQueryStringArgument]
            public RaftId RaftId { get; set; }

            public static string BuildUrl(RaftId raftId) => HttpArgumentProvider.BuildUrl<DownloadRaftHandler>(Arg("RaftId", raftId));

            protected override async Task ProcessRequestAsync(HttpContext context)
            {
                // A signed-in user who already holds the privilege skips the header check; anyone
                // else must send a Basic Authorization header.
                if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageGlobalResources))
                {
                    // A missing header becomes an empty string, which fails the "Basic " test and
                    // ends in a 401.
                    var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
                    if (authorization.StartsWith("Basic "))
                    {
                        // The Base64 part after "Basic " is decoded with the request's content
                        // encoding to get "user:password" text.
                        var value = context.Request.ContentEncoding.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length)));
                        // Splitting into at most two parts keeps colons inside the password:
                        // "ann:pa:ss" gives "ann" and "pa:ss". Text with no colon yields one part
                        // and a 400.
                        var split = value.Split(new[] { ':' }, 2);
                        if (split.Length != 2)
                            throw new HttpException(400, "Invalid Basic credential.");

                        var user = WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(split[0], split[1]);
                        if (user == null)
                            throw new HttpException(401, "Invalid username/password.");

                        // A privilege value above zero counts as granted, using the task checker
                        // for the configured web user directory.
                        var hasPrivilege = TaskChecker.Create(BuildMasterConfig.Web.UserDirectoryId).FindPrivilege(user, new ScopedTask(BuildMasterSecuredTask.ManageGlobalResources)) > 0;
                        if (!hasPrivilege)
                            throw new HttpException(403, "Cannot perform task.");
                    }
                    else
                    {
                        throw new HttpException(401, "Not authorized.");
                    }
                }

                // The raft is disposed when the request finishes.
                using var raft = await Factory.CreateRaftAsync(this.RaftId);
                if (raft == null)
                    throw new InvalidOperationException("Raft not found.");

                context.Response.Clear();
                // The download file name is the raft name with ".zip" appended.
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + raft.RaftName + ".zip\"");
                context.Response.ContentType = Privobex.Web.MimeMapping.GetMimeMapping(".zip");

                // The zip is built fully in a temporary stream first, so its length is known for
                // the Content-Length header before any bytes are sent.
                using var buffer = Privobex.IO.TemporaryStream.Create(10000);

                await raft.SaveToZipAsync(buffer);
                // Rewound after writing; otherwise the copy below would start at the end and send
                // nothing.
                buffer.Position = 0;

                // Output buffering is turned off so the already-built zip is copied straight to
                // the response stream.
                context.Response.BufferOutput = false;
                context.Response.AppendHeader("Content-Length", buffer.Length.ToString());
                await buffer.CopyToAsync(context.Response.OutputStream);
            }
        }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListRaftsPage>();

        protected override void CreateChildControls()
        {
            RaftId.InvalidateCache();

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Details", new StyledTableHeaderCell())
            );

            // Each row may hold its configuration as null or as persisted XML; both cases go
            // through deserializeSafe.
            var allRafts = DB.Rafts_GetRafts();
            bool hasDefaultRaft = false;

            int i = 0;

            foreach (var r in allRafts)
            {
                // This RaftId carries the name so IsDefault can be evaluated; the action links
                // below build ids from the numeric id alone.
                var rId = new RaftId(r.Raft_Id, r.Raft_Name);

                (var raft, var deserializeEx) = deserializeSafe(r);

                var nameCell = new StyledTableCell(
                    new ModalHyperLink(
                        url: EditRaftPage.BuildUrl(rId),
                        text: r.Raft_Name
                    )
                );

                // A row whose configuration failed to load still appears, with the exception
                // message in place of the description.
                object details = raft == null ? InfoBlock.Error("Error: ", new Privobex.Web.Controls.SimpleHtml.I(deserializeEx!.Message)) : new LiteralHtml(raft.GetDescription().ToHtml());

                // Accumulated with OR, so one default raft anywhere in the list is enough to hide
                // the missing-default error.
                hasDefaultRaft |= rId.IsDefault;

                table.Rows.Add(
                    new StyledTableRow(
                        nameCell,
                        details,
                        new ActionButtonContainer(
                            new A(ListRaftItemsPage.BuildUrl(new RaftId(r.Raft_Id))) { "browse" },
                            " | ",
                            new A(DownloadRaftHandler.BuildUrl(new RaftId(r.Raft_Id))) { "export as zip" },
                            " | ",
                            new ModalHyperLink(DeleteRaftPage.BuildUrl(new RaftId(r.Raft_Id))) { "delete" }
                        )
                    )
                );

                // Counts rendered rows; the advanced-feature warning appears only when exactly one
                // raft exists and that raft is the default.
                i++;
            }

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    this.Title
                },
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Rafts are an advanced feature"),
                        "If you are just getting started with BuildMaster, you should revisit this feature once you've familiarized yourself with the other components."
                    )
                    {
                        Visible = hasDefaultRaft && i == 1
                    },
                    InfoBox.Info(
                        new P(
                            PrivobexDocsLink.Rafts("Raft Repositories"),
                            " are used to store your plans, scripts, pipelines, release templates, and other configuration."
                        )
                    ),
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("The \"Default\" raft does not exist"),
                        new P("This can cause a lot of problems, as BuildMaster relies on a raft named \"Default\" for storing items that explicit specify a raft name. "),
                        new P("Please ", new ModalHyperLink(SelectRaftTypePage.BuildUrl(), "Create a Raft"), " named \"Default\".")
                    )
                    {
                        // Shown when no row was the default raft, including when the table is
                        // empty.
                        Visible = !hasDefaultRaft
                    },
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectRaftTypePage.BuildUrl(), "Create Raft")
                    )
                )
            );
        }

        /// <summary>
        /// A null configuration means a database-backed repository keyed by the row's id. Otherwise
        /// the persisted XML is deserialized. Any exception is returned as the second value instead
        /// of thrown, so one unreadable raft does not stop the page from listing the rest.
        /// </summary>
        internal static (RaftRepository2? rafts, Exception? deserializeEx) deserializeSafe(Data.Tables.Rafts raft)
        {
            if (raft.Raft_Configuration == null)
                return (new DatabaseRaftRepository2(raft.Raft_Id), null);

            try
            {
                return (Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(raft.Raft_Configuration, true), null);
            }
            catch (Exception ex)
            {
                return (null, ex);
            }
        }
    }
}
