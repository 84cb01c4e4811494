using System.Collections.Generic;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>
    /// A view of a calendar: what it shows (<see cref="ItemType"/>, limited to <see cref="Scope"/>)
    /// and in which colors. Stored as persisted object XML in the CalendarViews table, whose id is
    /// <see cref="Id"/>.
    /// </summary>
    public sealed class View
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string BackgroundColor { get; set; }
        public string ForegroundColor { get; set; }
        public Scope Scope { get; set; } = new Scope();
        public ViewItemType ItemType { get; set; }

        /// <summary>The settings the view's items read their entries with: the view itself.</summary>
        public View Configuration => this;

        /// <summary>One item a kind of entry the view shows.</summary>
        public IEnumerable<ViewItem> GetViewItems()
        {
            if ((this.ItemType & ViewItemType.PastDeployments) != 0)
                yield return new PastDeploymentsViewItem();
            if ((this.ItemType & ViewItemType.FutureDeployments) != 0)
                yield return new FutureDeploymentsViewItem();
            if ((this.ItemType & ViewItemType.GateWindows) != 0)
                yield return new GateWindowsViewItem();
            if ((this.ItemType & ViewItemType.ReleaseTarget) != 0)
                yield return new ReleaseTargetViewItem();
        }
    }
}
