/*
 * Acts as an abstract base for the Users, Groups and Tasks security pages, sharing the current
 * user directory, the tab strip and the directory picker. The directory comes from an optional
 * UserDirectoryId query argument that defaults to the configured web directory, and it is created
 * lazily on first use. The sealed CreateChildControls checks that the directory loaded, builds the
 * tabs, lets the derived page fill them through AddMainContent, and then adds the banner and a
 * filter dropdown that reloads with another directory. Derived pages can add the notice boxes and
 * the test-privileges button built by the helper methods.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    internal abstract class SecurityPageBase : BuildMasterSimplePage
    {
        /// <summary>
        /// Deferring the factory call means it reads UserDirectoryId at first use rather than in
        /// the constructor, when the property still holds its default.
        /// </summary>
        private Lazy<UserDirectory> userDirectory;

        public SecurityPageBase()
        {
            this.userDirectory = new Lazy<UserDirectory>(() => Factory.CreateUserDirectory(this.UserDirectoryId));
        }

        protected abstract void AddMainContent(ContentContainer mainContent);

        /// <summary>
        /// The argument is left out when it matches the configured default, and the property
        /// default restores that same value. For example, passing null or the configured ID gives
        /// the bare page URL.
        /// </summary>
        protected static string BuildUrlBase<TPage>(int? userDirectoryId) where TPage : SecurityPageBase, new()
        {
            if (userDirectoryId == null || userDirectoryId == BuildMasterConfig.Web.UserDirectoryId)
                return HttpArgumentProvider.BuildUrl<TPage>();
            else
                return HttpArgumentProvider.BuildUrl<TPage>(SimplePageBase.Arg("UserDirectoryId", userDirectoryId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int UserDirectoryId { get; set; } = BuildMasterConfig.Web.UserDirectoryId;

        public UserDirectory UserDirectory => this.userDirectory.Value;

        /// <summary>
        /// This is sealed so every derived page gets the same tab, banner and filter layout and
        /// supplies only its body through AddMainContent.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            // Touching Value here forces the directory to be created. A null result stops the page
            // before any controls are built.
            if (this.userDirectory.Value == null)
                throw new ArgumentException("Unable to load the specified user directory");

            // The active tab is chosen by comparing the concrete page type, so only the Users,
            // Groups and Tasks pages show a selected tab.
            var ctlMainContent = new ContentContainer(new UnderlinedTabs(
                new Tab("Users", UsersPage.BuildUrl(this.UserDirectoryId), this.GetType() == typeof(UsersPage)),
                new Tab("Groups", GroupsPage.BuildUrl(this.UserDirectoryId), this.GetType() == typeof(GroupsPage)),
                new Tab("Tasks", TasksPage.BuildUrl(this.UserDirectoryId), this.GetType() == typeof(TasksPage))
            ));

            this.AddMainContent(ctlMainContent);

            var ctlBanner = new SimpleAdministrationBanner("Security");

            // The option whose ID equals the current directory ID is marked selected, so the
            // dropdown shows the directory being viewed.
            var ddl = new Select(
                from d in DB.UserDirectories_GetDirectories()
                select new Option(d.UserDirectory_Name, d.UserDirectory_Id.ToString(), d.UserDirectory_Id == this.UserDirectoryId)
            );
            // The filter is keyed on the same name as the query argument, so choosing another
            // directory changes UserDirectoryId for the page.
            this.HeadContent.Add(
                new SimpleFilter(ctlMainContent) { { "UserDirectoryId", ddl } }
            );

            this.MainContent.Add(
                ctlBanner,
                ctlMainContent
            );

            ctlBanner.Banner.Controls.Add(
                new BannerSection("Directory:", ddl)
            );
        }

        /// <summary>
        /// The current directory ID is passed along so the privileges modal tests users of the
        /// directory on screen.
        /// </summary>
        protected Element CreateTestPrivilegesButton()
        {
            return new LeftAlignedButtonContainer(
                new OpenModalButtonLink(
                    EffectivePrivilegesPage.BuildUrl(this.UserDirectoryId),
                    "Test Privileges"
                )
                {
                    Class = "button solid grey"
                }
            );
        }
        /// <summary>
        /// This is for external directories. It explains that users and groups are read-only here
        /// and links to the Tasks tab of the same directory.
        /// </summary>
        protected InfoBox CreateDirectoryNotice(string directoryName)
        {
            return new InfoBox(InfoBoxType.Information, new[]
            {
                new P
                {
                    new B(directoryName),
                    " is the currently selected user directory. "
                },
                new P
                {
                    "Because this is an ",
                    new I("external"),
                    " directory, ",
                    "you won't be able to edit the users and groups using this page, but ",
                    "you can ",
                    new A(TasksPage.BuildUrl(this.UserDirectoryId), "permit or restrict"),
                    " users or groups in the directory ",
                    " from accessing this system."
                }
            });
        }
        /// <summary>
        /// This is for hybrid directories. It directs editing to the referenced directories and
        /// notes that Tasks still apply to the combined one.
        /// </summary>
        protected InfoBox CreateHybridDirectoryNotice()
        {
            return new InfoBox(InfoBoxType.Information, new[]
            {
                new P
                {
                    "The currently selected directory is a hybrid directory, and references multiple user directories. ",
                    "To edit the users and groups in the referenced directories, select a different user directory."
                },
                new P
                {
                    "Note you will still need to configure separate Tasks to permit or restrict users or groups ",
                    "in the combined directory on the Tasks tab."
                }
            });
        }
    }
}
