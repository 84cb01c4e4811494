/*
 * Modal step that chooses a release template before the create-release or edit-release page.
 * Unless DoNotRedirect is true, it skips the choice by redirecting straight on when the
 * application has zero or one template, or when a template matches the application's configured
 * default name. Otherwise it lists every template that loads validly plus a "No Template" entry,
 * each linking to the next page. When ReleaseId is given, every link and redirect targets
 * EditReleasePage for that release instead of CreateReleasePage.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PageTitleAttribute = Privobex.Web.PageFree.PageTitleAttribute;
using PageFreeModalPage = Privobex.Web.PageFree.ModalPageAttribute;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [PageTitle("Select Release Template")]
    [CanonicalUrl("/releases/select-template")]
    [PageFreeModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.CreateRelease)]
    internal sealed class SelectReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        public static string BuildUrl(
            ApplicationId applicationId,
            bool? doNotRedirect = null,
            string returnUrl = null,
            int? releaseId = null
        )
        {
            return HttpArgumentProvider.BuildUrl<SelectReleaseTemplatePage>(
                Arg(nameof(ApplicationId), applicationId),
                Arg(nameof(DoNotRedirect), doNotRedirect),
                Arg(nameof(ReturnUrl), returnUrl),
                Arg(nameof(ReleaseId), releaseId)
            );
        }

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool? DoNotRedirect { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// The typed ApplicationId is cast to int? for the shim's application id.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => (int?)this.ApplicationId;

        protected override void CreateChildControls()
        {
            var templates = RaftItems.GetAllItemsForContext(this.ApplicationId, RaftItemType.ReleaseTemplate);

            // A null DoNotRedirect counts as false here, so redirects happen unless a caller
            // passes true.
            if (this.DoNotRedirect != true)
            {
                // Example: with no templates and ReleaseId 7, the user goes to EditReleasePage for
                // release 7 with a null template and true as the last argument; without ReleaseId,
                // to CreateReleasePage with a null template and the ReturnUrl.
                if (templates.Count == 0)
                {
                    this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, null, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, null, true));
                    return;
                }
                else if (templates.Count == 1)
                {
                    // A single template is taken without asking; its RaftItemId goes to the next
                    // page and the last argument is false.
                    this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, templates[0].RaftItemId, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, templates[0].RaftItemId, false));
                    return;
                }

                // The ?. yields a null name when TryCreate returns null.
                var defaultTemplateName = ApplicationConfiguration.TryCreate(this.ApplicationId)?.DefaultReleaseTemplateName;
                // Names are compared case-insensitively against each template's name scoped to
                // this application.
                var template = templates.FirstOrDefault(r => string.Equals(r.GetScopedName(this.ApplicationId), defaultTemplateName, StringComparison.OrdinalIgnoreCase));

                if (template.Exists)
                {
                    this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, template.RaftItemId, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, template.RaftItemId, false));
                    return;
                }
            }

            var pickList = new PickList();

            using (var rs = new RaftItemSource(false))
            {
                foreach (var t in rs.GetAllItemsForContext(this.ApplicationId, RaftItemType.ReleaseTemplate))
                {
                    var load = ReleaseTemplate.LoadFromRaftItem(t);
                    // Only templates whose ReleaseTemplate loads as valid are listed, while the
                    // counts used for the redirects above include every template item.
                    if (load.Valid)
                    {
                        // Unlike the redirects, the list links pass no return URL.
                        pickList.Items.Add(new PickListItem(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, t.RaftItemId, null) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, t.RaftItemId, false), t.GetScopedName(this.ApplicationId), load.ReleaseTemplate.Description));
                    }
                }
            }

            // The "No Template" entry is always added last, so the list is never empty even when
            // no template loads.
            pickList.Items.Add(new PickListItem(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, null, null) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, null, true), "No Template", "Creates a release without using a Release Template."));

            this.MainContent.Add(pickList, new ActionButtonContainer(new CloseModalButtonLink()));
        }
    }
}
