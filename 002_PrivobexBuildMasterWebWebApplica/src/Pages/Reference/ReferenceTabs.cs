/*
 * Builds the underlined tab strip shared by the reference pages, with one tab for each of the four
 * pages. Each page passes its own SelectedTab value, and each tab is marked selected by comparing
 * that value with the tab's own enum member. As a result, exactly one tab is highlighted for any
 * defined value.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using AE = Privobex.Web.Controls.AhControls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    internal sealed class ReferenceTabs : SimplePageControl
    {
        public ReferenceTabs(SelectedTab selected)
        {
            this.Controls.Add(
				new UnderlinedTabs(
					new Tab(new A(ReferenceOverviewPage.BuildUrl(), "Reference Overview"), selected == SelectedTab.Overview),
					new Tab(new A(Operations.OperationsListingPage.BuildUrl(), "Operations"), selected == SelectedTab.Operations),
					new Tab(new A(Functions.FunctionsListingPage.BuildUrl(), "Functions"), selected == SelectedTab.Functions),
					new Tab(new A(ApiReferencePage.BuildUrl(), "API"), selected == SelectedTab.Api)
				)
			);
        }

        /// <summary>
        /// Adding a member here also requires adding a matching Tab in the constructor, or no tab
        /// will show as selected for it.
        /// </summary>
        public enum SelectedTab
        {
            Overview,
            Operations,
            Functions,
            Api
        }
    }
}
