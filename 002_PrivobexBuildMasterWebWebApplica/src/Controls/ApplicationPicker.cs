/*
 * Drop-down of the applications the current user may browse builds for (BuildsBrowse). Options are
 * grouped under their application group names, sorted by group and then by application name, and
 * each option's value is the plain numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ApplicationPicker : SelectList, ISimplePostControl
    {
        public ApplicationPicker()
        {
            this.Items.AddRange(
                from a in ApplicationCache.GetApplications(false)
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.BuildsBrowse, applicationId: a.Application_Id)
                orderby a.ApplicationGroup_Name, a.Application_Name
                select new SelectListItem(a.Application_Name, a.Application_Id.ToString(), false, a.ApplicationGroup_Name)
            );
        }

        /// <summary>
        /// Treats the selected value as a comma-separated id list. For example, "3,x,7" yields ids
        /// 3 and 7 because pieces AH.ParseInt cannot parse are dropped, and a null selection yields
        /// an empty array. The setter writes the same joined form, treating null as no ids.
        /// </summary>
        public ApplicationId[] SelectedApplicationIds
        {
            get
            {
                return (this.SelectedValue ?? "").Split(',')
                    .Select(s => AH.ParseInt(s))
                    .Where(s => s != null)
                    .Select(i => new ApplicationId(i.Value))
                    .ToArray();
            }
            set { this.SelectedValue = string.Join(",", (value ?? new ApplicationId[0]).Select(id => id.ToString())); }
        }
        public int? SelectedApplicationId
        {
            get { return AH.ParseInt(this.SelectedValue); }
            set { this.SelectedValue = value.ToString() ?? string.Empty; }
        }
    }
}
