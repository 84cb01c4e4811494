/*
 * Draws the underlined tab strip shared by the API keys list and the access logs page. The tab
 * matching the SelectedTab value passed by the hosting page is marked active.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    internal sealed class ApiKeysTabs : SimplePageControl
    {
        public ApiKeysTabs(SelectedTab selectedTab)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab(new A(ApiKeysOverviewPage.BuildUrl(), "API Keys"), selectedTab == SelectedTab.ApiKeys),
                    new Tab(new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"), selectedTab == SelectedTab.ApiKeyLogs)
                )
            );
        }

        /// <summary>
        /// Each value corresponds to one tab; adding a tab needs a new value here and a new Tab
        /// above.
        /// </summary>
        public enum SelectedTab
        {
            ApiKeys,
            ApiKeyLogs
        }
    }
}
