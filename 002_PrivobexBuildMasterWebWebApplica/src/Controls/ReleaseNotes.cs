/*
 * Shows a release's notes, or only one build's notes, as a table inside a "Notes" container. Add,
 * edit and delete links open modal pages and re-render only the table when closed. The public
 * constructors pass a release model alone or a build model with its release. The private
 * constructor sets the fields, then works out once whether the user may manage notes, which
 * EnumerateRows reads for every row. The rows are added to the table before the table goes into
 * the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseNotes : SimplePageControl
    {
        private readonly StyledTable tblReleaseNotes = new StyledTable { IsIdRequired = true };
        private readonly DataModels.ReleaseModel releaseModel;
        private readonly DataModels.BuildModel buildModel;
        private readonly int applicationId;
        private readonly string releaseNumber;
        private readonly string buildNumber;
        private readonly bool canManage;

        /// <summary>
        /// The build's own ReleaseModel supplies the release, so model must not be null.
        /// </summary>
        public ReleaseNotes(DataModels.BuildModel model)
            : this(model.ReleaseModel, model)
        {
        }
        public ReleaseNotes(DataModels.ReleaseModel model)
            : this(model, null)
        {
        }

        private ReleaseNotes(DataModels.ReleaseModel releaseModel, DataModels.BuildModel buildModel)
        {
            // With no release model the control stays empty: no container, no table and default
            // field values.
            if (releaseModel == null)
                return;

            this.releaseModel = releaseModel;
            this.buildModel = buildModel;

            this.applicationId = releaseModel.Release.Application_Id;
            this.releaseNumber = releaseModel.Release.Release_Number;
            // Stays null without a build model, which makes EnumerateRows show release-wide notes
            // instead of one build's notes.
            this.buildNumber = buildModel?.Build?.Build_Number;

            // Managing requires an Active release, an Active build when one is given, and the
            // Builds_Manage permission for the release's application; it gates the add link, every
            // edit link and every delete button.
            this.canManage = this.releaseModel.Release.ReleaseStatus_Name == "Active"
                && (this.buildModel == null || this.buildModel.Build.BuildStatus_Name == "Active")
                && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_Manage, applicationId: this.applicationId);

            // Must follow the field assignments above, because the rows read buildNumber,
            // releaseModel and canManage.
            this.tblReleaseNotes.Rows.AddRange(this.EnumerateRows());

            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Notes",
                        new ActionButtonContainer(
                            new ModalHyperLink("add")
                            {
                                UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes),
                                Href = EditReleaseNotePage.BuildUrl(this.releaseModel.ReleaseId, this.buildModel?.Build?.Build_Id, null)
                            }
                        )
                        {
                            Visible = this.canManage
                        }
                    ),
                    this.tblReleaseNotes
                )
                {
                    Classes = { "release-notes-container" }
                }
            );
        }

        private IEnumerable<StyledTableRow> EnumerateRows()
        {
            var release = this.releaseModel.Release;
            var notes = this.releaseModel.ReleaseNotes;

            if (!string.IsNullOrEmpty(this.buildNumber))
            {
                // In build view, only notes whose Build_Number matches case-insensitively are
                // kept; notes with no build are excluded.
                notes = notes.Where(
                    n => string.Equals(this.buildNumber, n.Build_Number, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }
            else
            {
                // In release view, a note is shown if it has no build, or if its build is active
                // or is the deployed build; a note on build 7 is hidden unless build 7 is one of
                // those.
                var buildsToShow = this.releaseModel.ActiveBuilds.Select(b => b.Build_Id).ToHashSet();

                if (this.releaseModel.DeployedBuild != null)
                    buildsToShow.Add(this.releaseModel.DeployedBuild.Build_Id);

                // Materialized so the Count check after the loop sees the filtered notes.
                notes = notes.Where(n => !n.Build_Id.HasValue || buildsToShow.Contains(n.Build_Id.Value)).ToList();
            }

            foreach (var note in notes)
            {
                yield return new StyledTableRow(
                    new StyledTableCell(
                        new ModalHyperLink($"#{note.ReleaseNote_Sequence}")
                        {
                            Href = EditReleaseNotePage.BuildUrl(note.Release_Id, null, note.ReleaseNote_Sequence),
                            UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes),
                            Visible = this.canManage
                        }
                    )
                    {
                        Width = 35
                    },

                    new StyledTableCell(
                        new Div(
                            new B(note.CreatedBy_User_Name, note.Build_Number != null ? " (Build " + note.Build_Number + ")" : string.Empty),
                            ": ",
                            new Div(note.Notes_Text ?? string.Empty) { Class = "note-text" }
                        ),
                        new Div(
                            "Added " + WUtil.FormatFriendlyUserActionTime(note.CreatedBy_User_Name, note.CreatedOn_Date),
                            note.ModifiedOn_Date != note.CreatedOn_Date ? " (edited " + WUtil.FormatFriendlyUserActionTime(note.ModifiedBy_User_Name, note.ModifiedOn_Date) + ")" : string.Empty
                        )
                        {
                            Class = "modified-by"
                        }
                    ),

                    new StyledTableCell(
                        new ActionButtonContainer(
                            new BuildMaster.Web.Controls.SmallDeleteButton
                            {
                                UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes),
                                Href = DeleteReleaseNotePage.BuildUrl(note.Release_Id, note.ReleaseNote_Sequence),
                                Visible = canManage,
                                ModalWidth = 500,
                                ModalHeight = 200
                            }
                        )
                    )
                    {
                        Width = 60
                    }
                );
            }

            // A placeholder row spanning all three columns keeps the table visible when filtering
            // leaves no notes.
            if (notes.Count == 0)
            {
                yield return new StyledTableRow(
                    new StyledTableCell("No notes have been added.") { ColumnSpan = 3 }
                );
            }
        }

    }
}
