/*
 * Shows a modal form that creates a new issue source or edits a stored one, then saves it. When
 * IssueSourceId is given, the stored record is loaded and turned into an instance, and that
 * instance's type replaces any IssueSourceType from the query string. The user's privileges decide
 * whether the application/group picker is locked. The resource list is filtered by the type's
 * compatible resources, and the type-specific editor is bound to the instance. On save, the
 * editor's values go into the instance, which is serialized and written back. Afterwards the page
 * redirects to a local ReturnUrl or closes the modal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Editors;
using Privobex.Web.PageFree;
using A = Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ModalPage]
    [CanonicalUrl("/administration/issue-sources/edit")]
    [PageTitle("Create Issue Source")]
    internal sealed class EditIssueSourcePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type IssueSourceType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? IssueSourceId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// The argument names match the query-string properties below, so the page binds its own
        /// URL back into them.
        /// </summary>
        public static string BuildUrl(int? issueSourceId = null, Type type = null, string returnUrl = null, int? applicationId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditIssueSourcePage>(
                Arg("IssueSourceType", type),
                Arg("IssueSourceId", issueSourceId),
                Arg("ReturnUrl", returnUrl),
                Arg("ApplicationId", applicationId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            IssueSource issueSourceInstance = null;
            IssueSources_Extended issueSourceData = null;

            if (this.IssueSourceId != null)
            {
                // Editing path: the stored record supplies the group and application used in the
                // privilege checks and the defaults below.
                issueSourceData = DB.IssueSources_GetIssueSource(this.IssueSourceId);
                try
                {
                    issueSourceInstance = Factory.CreateIssueSource(issueSourceData);
                    this.IssueSourceType = issueSourceInstance.GetType();
                }
                catch (Exception ex)
                {
                    // If the stored record cannot be turned into an instance, only an error and a
                    // close button are shown, and the rest of the form is not built.
                    this.MainContent.Add(
                        InfoBox.Error(
                            new P(
                                "Error loading issue source. This is typically caused when the extension that contains the issue source is not installed or loaded.",
                                "Error was: " + ex.Message
                            )
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }
            }

            if (issueSourceInstance != null)
                this.Title = "Edit Issue Source";

            // Users without the global task must hold the scoped task, and their application
            // picker is locked. The application checked is the query-string one if given,
            // otherwise the record's own.
            bool lockApplications = false;
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_AddAndEditIssueSources))
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_AddAndModifyIssueSourcesScoped, issueSourceData?.ApplicationGroup_Id, this.ApplicationId ?? issueSourceData?.Application_Id);
                // When a query-string application is supplied for an existing record, the record's
                // own group and application are checked too. Passing a different application id
                // therefore cannot bypass the scope of the stored record.
                if (issueSourceData != null && this.ApplicationId != null)
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_AddAndModifyIssueSourcesScoped, issueSourceData.ApplicationGroup_Id, issueSourceData.Application_Id);
                lockApplications = true;
            }

            // The DisplayName attribute is used if present, otherwise the type name. With
            // ApplicationId set, " for " and the application name are appended. An unnamed source
            // is saved under this value.
            var defaultName = this.IssueSourceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.IssueSourceType.Name;
            if (this.ApplicationId != null)
                defaultName += " for " + ApplicationCache.GetApplication(this.ApplicationId.Value).Application_Name;

            // The record's application wins over the query string. It scopes both the listed
            // secure resources and the editor's credential resolution.
            var applicationId = issueSourceData?.Application_Id ?? this.ApplicationId;

            // Only resources whose instance type can be assigned to one of the type's
            // CompatibleResources are listed. For a new source, a fresh instance of the type is
            // created for each resource just to read that property.
            var ddlResources = new Select(
                from info in SDK.GetSecureResources(new ResourceResolutionContext(applicationId))
                let types = (issueSourceInstance ?? (IssueSource)Activator.CreateInstance(this.IssueSourceType)).CompatibleResources
                where types.Any(t => t.IsAssignableFrom(info.InstanceType))
                select new Option(info.QualifiedName, info.QualifiedName)
            );
            // The empty value stands for no resource, and the editor's resource callback turns a
            // null selection into "" as well.
            ddlResources.Items.Insert(0, new Option("(anonymous)", ""));
            ddlResources.SelectedValue = issueSourceInstance?.ResourceName;

            var ddlApplicationsAndGroups = await A.ApplicationAndGroupPicker.CreateAsync(lockApplications);
            if (issueSourceData?.Application_Id != null)
            {
                ddlApplicationsAndGroups.SelectedApplicationId = issueSourceData.Application_Id;
            }
            else if (issueSourceData?.ApplicationGroup_Id != null)
            {
                ddlApplicationsAndGroups.SelectedApplicationGroupId = issueSourceData.ApplicationGroup_Id;
            }

            var txtName = new Privobex.Web.Controls.AhTextInput
            {
                Value = issueSourceData?.IssueSource_Name,
                Placeholder = defaultName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                {
                    // A blank entry is checked as the default name, the same value that is saved.
                    // So an unnamed source can still collide with an existing name.
                    val = AH.CoalesceString(val, defaultName);

                    if (string.IsNullOrEmpty(val?.Trim()))
                        return new ValidationResults(false, "Name is required.");

                    // Names are compared case-insensitively across all issue sources. A match with
                    // the record being edited is allowed, but for a new source (IssueSourceId
                    // null) any match fails.
                    var issueSource = DB.IssueSources_GetIssueSources()
                        .FirstOrDefault(s => string.Equals(val, s.IssueSource_Name, StringComparison.OrdinalIgnoreCase));

                    if (issueSource != null && issueSource.IssueSource_Id != this.IssueSourceId)
                        return new ValidationResults(false, "There is already an issue source with that name.");

                    return new ValidationResults(true);
                }
            };

            var ctlEditor = IssueSourceEditor.GetEditor(this.IssueSourceType, () => ddlResources.SelectedValue ?? "");
            ctlEditor.EditorContext = new CredentialResolutionContext(applicationId, null);
            if (issueSourceInstance != null)
                ctlEditor.BindToInstance(issueSourceInstance);

            var btnSave = new PostBackButtonLink("Save Issue Source", () =>
            {
                // Reusing the loaded instance keeps any settings the editor does not write.
                var instance = issueSourceInstance ?? (IssueSource)Activator.CreateInstance(this.IssueSourceType);
                ctlEditor.WriteToInstance(instance);

                var appId = ddlApplicationsAndGroups.SelectedApplicationId;
                var groupId = ddlApplicationsAndGroups.SelectedApplicationGroupId;
                // The privilege check is repeated on postback against the submitted group and
                // application, because the picker values may differ from those checked when the
                // page was built.
                if (lockApplications)
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_AddAndModifyIssueSourcesScoped, groupId, this.ApplicationId ?? appId);

                // A null IssueSourceId creates a record, otherwise that record is updated. A
                // query-string ApplicationId overrides the picker, which is hidden in that case.
                DB.IssueSources_CreateOrUpdateIssueSource(
                    AH.CoalesceString(txtName.Value, defaultName),
                    this.ApplicationId ?? appId,
                    groupId,
                    Persistence.SerializeToPersistedObjectXml(instance),
                    this.IssueSourceId
                );
                // Only local URLs are followed; anything else just closes the modal.
                if (this.ReturnUrl != null && WUtil.IsLocalUrl(this.ReturnUrl))
                    this.RedirectAndCompleteRequest(this.ReturnUrl);
                else
                    this.CloseModalWindow();
            });

            // The resource field is hidden when the type implements an interface named
            // IHasCredentials. The Manual Refresh button appears only for saved sources and users
            // with the global task, so the 0 fallback is never shown.
            this.MainContent.Add(
                new SlimFormField("Source name:", txtName),
                new SlimFormField("Run for application/group:", ddlApplicationsAndGroups) { Visible = (this.ApplicationId == null) },
                new SlimFormField("Resource:", ddlResources) { Visible = (this.IssueSourceType.GetInterface("IHasCredentials") == null) },
                ctlEditor.EditorControl,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(RefreshExternalIssuesPage.BuildUrl(this.IssueSourceId ?? 0, this.ReturnUrl), "Manual Refresh") { Class = "button solid grey" }
                    ) { Visible = this.IssueSourceId != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_AddAndEditIssueSources) },
                    btnSave,
                    new CloseModalButtonLink() { InnerText = "Cancel" }
                )
            );
        }

        /// <summary>
        /// Left empty; this page's privilege checks run while its controls are built, once the
        /// record's group and application are known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
