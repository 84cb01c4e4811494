/*
 * Shows one checkbox per deployable of the release's application, listing the application's own
 * deployables before imported ones. It remembers each row so GetReleaseDeployables can later read
 * which boxes are checked and turn them into ReleaseDeployable values.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Picks the deployables a release includes: a checkbox for each deployable of the release's
    /// application (its own and those it imports), checked when the release includes it.
    /// </summary>
    internal sealed class ReleaseDeployablesPicker : Div
    {
        /// <summary>
        /// Each row keeps the deployable, its checkbox and the referenced release number from the
        /// existing inclusion. That number is null when the release does not include the
        /// deployable.
        /// </summary>
        private readonly List<(Deployables_Extended Deployable, AhCheckboxInput Checkbox, string ReferencedReleaseNumber)> items = new List<(Deployables_Extended, AhCheckboxInput, string)>();

        public ReleaseDeployablesPicker(Releases_Slim release, IEnumerable<ReleaseDeployables_Extended> releaseDeployables)
        {
            // A null list counts as empty. When a deployable id appears more than once, only the
            // first entry is kept.
            var included = (releaseDeployables ?? Enumerable.Empty<ReleaseDeployables_Extended>()).GroupBy(d => d.Deployable_Id).ToDictionary(g => g.Key, g => g.First());

            // Ordering by a bool puts false first, so the release's own deployables come before
            // imported ones, and each group is sorted by name.
            foreach (var deployable in DB.Applications_GetDeployables(release.Application_Id).OrderBy(d => d.Application_Id != release.Application_Id).ThenBy(d => d.Deployable_Name))
            {
                included.TryGetValue(deployable.Deployable_Id, out var current);
                var label = deployable.Application_Id == release.Application_Id ? deployable.Deployable_Name : deployable.Deployable_Name + " (" + deployable.Application_Name + ")";
                var checkbox = new AhCheckboxInput(label) { ID = "chkDeployable" + deployable.Deployable_Id, Checked = current != null };
                this.items.Add((deployable, checkbox, current?.Referenced_Release_Number));
                this.Controls.Add(new Div(checkbox));
            }

            if (this.items.Count == 0)
                this.Controls.Add(new P("This application has no deployables."));
        }

        /// <summary>The deployables checked (a referenced one keeps its release number).</summary>
        public IEnumerable<ReleaseDeployable> GetReleaseDeployables() =>
            this.items.Where(i => i.Checkbox.Checked).Select(i => new ReleaseDeployable(i.Deployable.Deployable_Id, null, i.ReferencedReleaseNumber)).ToList();
    }
}
