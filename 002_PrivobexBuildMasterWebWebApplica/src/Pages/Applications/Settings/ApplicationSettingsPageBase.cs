using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    /// <summary>
    /// An application settings page: the application's banner, the settings tabs with
    /// <see cref="Tab"/> selected, and the page's own content below them.
    /// </summary>
    internal abstract class ApplicationSettingsPageBase : ApplicationSimplePageBase
    {
        protected abstract ApplicationSettingsTabs.SelectedTab Tab { get; }

        protected abstract void CreateContentControls(SimplePageControl container);

        protected override void CreateChildControls()
        {
            var container = new SimplePageControl();
            this.CreateContentControls(container);

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    new ApplicationSettingsTabs(this.Tab, this.ApplicationId),
                    container
                )
            );
        }
    }
}
