/*
 * Lays out pipeline stages as a timeline of item boxes in rows inside a styled div. Add turns on
 * the previous item's separator and keeps a class on the current row that reflects its item count.
 * That class runs from _1 to _6, then becomes _X. When the seventh item arrives the timeline wraps
 * into rows of five with separator divs between them, and the sixth item moves down to begin the
 * second row. Each Timeline4Item is a titled box with an optional entry list, followed by a hidden
 * separator whose icon shows how the stage promotes.
 */
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    internal class Timeline4 : Div
    {
        /// <summary>
        /// Once wrapping starts, row one holds items 1-5 and row two holds items 6-10. Row three
        /// starts at item 11 because 11 % 5 == 1.
        /// </summary>
        private const int itemsPerRow = 5;

        private Div divContainer;
        private Div divCurrentRow;
        private string customClass;

        private System.Collections.Generic.List<Timeline4Item> items = new System.Collections.Generic.List<Timeline4Item>();
        public Timeline4()
        {
            this.IsIdRequired = true;
            this.Class = "timeline4";

            // The container is the timeline itself, so rows and row separators are added as its
            // direct children.
            this.divContainer = this;
            this.divCurrentRow = new Div();
            this.divContainer.Controls.Add(this.divCurrentRow);
        }

        public void Add(Timeline4Item item)
        {
            // Only items that have a successor show their separator, so the last item never shows
            // one.
            if (this.items.Any())
                this.items.Last().ShowSeparator = true;

            items.Add(item);
            var count = items.Count;

            // Up to six items stay on a single row whose class names the count, for example row _4
            // for four items.
            if (count <= 6)
            {
                divCurrentRow.Class = "row _" + count.ToString();
            }
            else if ((count % itemsPerRow) == 1 || count == 7)
            {
                // This branch runs for item 7 and for counts 11, 16, 21 and so on. The explicit
                // count == 7 test is needed because 7 % 5 is 2.
                ISimpleControl movedChild = null;

                // when the 7th item arrives, the first row keeps items 1-5 and the 6th item moves to the new row
                if (count == 7)
                {
                    divCurrentRow.Class = "row _X";
                    // Rows hold only items, so the row's last control is item 6.
                    movedChild = divCurrentRow.Controls[divCurrentRow.Controls.Count - 1];
                    divCurrentRow.Controls.Remove(movedChild);
                }

                divContainer.Controls.Add(
                    new Div(
                        new Div { Class = "line left" },
                        new Div { Class = "line middle" },
                        new Div { Class = "line right" }
                    ) { Class = "row-separator" }
                );
                // Every wrapped row is classed _X, whatever number of items it ends up holding.
                divCurrentRow = new Div() { Class = "row _X" };
                if (movedChild != null)
                    divCurrentRow.Controls.Add(movedChild);
                divContainer.Controls.Add(divCurrentRow);
            }

            // Each item goes into whichever row is current after any wrap.
            divCurrentRow.Controls.Add(item);
        }

        public string CustomClass
        {
            get
            {
                return this.customClass;
            }
            set
            {
                // The previously applied class is removed before the new one is added, so a second
                // assignment replaces the first, and a null or blank value simply clears it.
                if (!string.IsNullOrWhiteSpace(this.customClass))
                    this.divContainer.Classes.Remove(this.customClass);

                this.customClass = value;

                if (!string.IsNullOrWhiteSpace(this.customClass))
                    this.divContainer.Classes.Add(this.customClass);
            }
        }

        /// <summary>
        /// An item box followed by its separator; the box keeps the empty class until its first
        /// list entry is added.
        /// </summary>
        public class Timeline4Item : SimplePageControl
        {
            public const string IconUrlFastForward = "/Resources/Images/pipelines/fast-forward.svg";
            public const string IconUrlGrayPlayButton = "/Resources/Images/pipelines/gray-play-button.svg";
            public const string IconUrlGreenPlayButton = "/Resources/Images/pipelines/green-play-button.svg";
            public const string IconUrlCheck = "/Resources/Images/pipelines/check.svg";
            public const string IconUrlNoEntry = "/Resources/Images/pipelines/red-no-entry.svg";
            public const string IconUrlLoading = "/Resources/Images/pipelines/status-loading.gif";
            public const string IconUrlGrayClock = "/Resources/Images/pipelines/gray-clock.svg";
            public const string IconUrlPurpleClock = "/Resources/Images/pipelines/purple-clock.svg";

            private Div divItem;
            private Div divTitle;
            private Ul ulItems;
            private Div divSeparator;
            private Img imgSeparator;
            private string customClass;
            private StatusType status;

            public Timeline4Item()
            {
                // The entry list stays hidden until Add receives an entry.
                this.ulItems = new Ul() { Visible = false };
                this.divTitle = new Div() { Class = "title" };
                this.divItem = new Div(this.divTitle, this.ulItems) { Class = "item empty" };
                this.Controls.Add(this.divItem);

                this.imgSeparator = new Img() { Visible = false };
                // The separator and its icon start hidden. The timeline shows the separator once
                // another item follows, and setting an icon source shows the image.
                this.divSeparator = new Div(this.imgSeparator) { Class = "item-separator", Visible = false };
                this.Controls.Add(this.divSeparator);
            }

            public Timeline4Item(Pipeline pipeline, PipelineStage stage)
                : this()
            {
                Title.InnerText = stage.Name;

                // An auto-promoted stage gets a clock icon when the next stage's gate has
                // deployment windows, and a fast-forward icon otherwise; a manual stage gets a
                // grey play button. A null pipeline or a missing next stage counts as having no
                // windows.
                if (stage.AutoPromote)
                {
                    if (pipeline?.TryGetNextStage(stage)?.Gate.DeploymentWindows.Any() == true)
                    {
                        this.SeparatorImageSrc = IconUrlGrayClock;
                        this.SeparatorImageTitle = "Await Deployment Windows";
                    }
                    else
                    {
                        this.SeparatorImageSrc = IconUrlFastForward;
                        this.SeparatorImageTitle = "Automatically Promote";
                    }
                }
                else
                {
                    this.SeparatorImageSrc = IconUrlGrayPlayButton;
                    this.SeparatorImageTitle = "Manually Promote";
                }
            }

            public Timeline4Item(ISimpleControl titleContent, params Li[] items)
                : this()
            {
                this.divTitle.Controls.Add(titleContent);

                // An explicit null argument leaves the item with only its title content.
                if (items == null)
                    return;

                foreach (var i in items)
                    this.Add(i);
            }

            public void Add(Li li)
            {
                this.divItem.Classes.Remove("empty");

                ulItems.Visible = true;
                ulItems.Controls.Add(li);

                // The list class follows the entry count: _1, then _2, then _X for three or more
                // entries.
                var count = this.ulItems.Controls.Count;
                if (count == 1)
                    this.ulItems.Class = "_1";
                else if (count == 2)
                    this.ulItems.Class = "_2";
                else if (count > 2)
                    this.ulItems.Class = "_X";
            }

            public Div Title
            {
                get { return this.divTitle; }
            }

            public bool ShowSeparator
            {
                get { return this.divSeparator.Visible; }
                set { this.divSeparator.Visible = value; }
            }

            public string SeparatorImageSrc
            {
                get { return this.imgSeparator.Src; }
                set
                {
                    this.imgSeparator.Src = value;
                    // The image is visible only when its source is non-empty.
                    this.imgSeparator.Visible = !string.IsNullOrEmpty(value);
                }
            }

            public string SeparatorImageTitle
            {
                get { return this.imgSeparator.Attributes["title"]; }
                set { this.imgSeparator.Attributes["title"] = value; }
            }

            public string CustomClass
            {
                get
                {
                    return this.customClass;
                }
                set
                {
                    if (!string.IsNullOrWhiteSpace(this.customClass))
                        this.divItem.Classes.Remove(this.customClass);

                    this.customClass = value;

                    if (!string.IsNullOrWhiteSpace(this.customClass))
                        this.divItem.Classes.Add(this.customClass);
                }
            }

            public StatusType Status
            {
                get
                {
                    return this.status;
                }
                set
                {
                    // The class for the old status is removed before the new one is added, so only
                    // the current status's lower-cased name is applied; for example, a value named
                    // Running would add the class running. The default status has no class until
                    // Status is first assigned.
                    this.divItem.Classes.Remove(this.status.ToString().ToLower());
                    this.status = value;
                    this.divItem.Classes.Add(this.status.ToString().ToLower());
                }
            }
        }
    }
}
