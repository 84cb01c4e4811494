/*
 * Builds one drop-down that lists applications and application groups together. Each option's
 * value is a one-letter kind prefix followed by the numeric id, so "A12" is application 12 and
 * "G3" is group 3. CreateAsync fills the items. The two typed properties both read and write that
 * same selected string, so at most one of them returns a value at a time, and setting either one
 * replaces whatever the other had selected.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ApplicationAndGroupPicker : SelectList
    {
        /// <summary>
        /// Private, so every instance comes from CreateAsync, which fills the items.
        /// </summary>
        private ApplicationAndGroupPicker()
        {
        }

        public int? SelectedApplicationId
        {
            get
            {
                string value = this.SelectedValue;
                // Only values starting with "A" are application ids, so a group value such as "G3"
                // or a null selection yields null. For example, "A12" gives 12, while "Abc" fails
                // TryParse and also gives null.
                if (value?.StartsWith("A") == true)
                {
                    int id;
                    if (int.TryParse(value.Substring(1), out id)) return id;
                    return null;
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    this.SelectedValue = null;
                }
                else
                {
                    // Writes the same encoded form the list items use, so 12 becomes "A12".
                    // Assigning null clears the selection for both properties.
                    this.SelectedValue = "A" + value;
                }
            }
        }
        public int? SelectedApplicationGroupId
        {
            get
            {
                string value = this.SelectedValue;
                // Same as SelectedApplicationId, but for the "G" prefix that marks group options.
                if (value?.StartsWith("G") == true)
                {
                    int id;
                    if (int.TryParse(value.Substring(1), out id)) return id;
                    return null;
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    this.SelectedValue = null;
                }
                else
                {
                    this.SelectedValue = "G" + value;
                }
            }
        }

        /// <summary>
        /// When lockApplications is true, the leading catch-all item is left out and only entries
        /// the current user may edit (ApplicationsEdit) are listed. When it is false, every cached
        /// application and every group is listed.
        /// </summary>
        public async static Task<ApplicationAndGroupPicker> CreateAsync(bool lockApplications)
        {
            var ddlApplicationsAndGroups = new ApplicationAndGroupPicker();

            if (!lockApplications)
            {
                ddlApplicationsAndGroups.Items.Add(new SelectListItem("All applications and groups"));
            }

            using (var db = new Data.DB.Context())
            {
                // Applications come from ApplicationCache and groups from the database query. Each
                // set is sorted by name and tagged with its own option-group heading, and
                // applications are added before groups.
                ddlApplicationsAndGroups.Items.AddRange(
                    from a in ApplicationCache.GetApplications(false)
                    where !lockApplications || WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationsEdit, applicationId: a.Application_Id)
                    orderby a.Application_Name
                    select new SelectListItem(a.Application_Name, $"A{a.Application_Id}", false, "Applications"));

                ddlApplicationsAndGroups.Items.AddRange(
                    from g in await db.ApplicationGroups_GetApplicationGroupsAsync()
                    where !lockApplications || WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationsEdit, applicationGroupId: g.ApplicationGroup_Id)
                    orderby g.ApplicationGroup_Name
                    select new SelectListItem(g.ApplicationGroup_Name, $"G{g.ApplicationGroup_Id}", false, "Groups"));
            }

            return ddlApplicationsAndGroups;
        }
    }
}
