/*
 * Text input that auto-completes over existing application group names and shows "not in a group"
 * as its placeholder when empty. The typed name is turned into a group id only when
 * GetOrCreateApplicationGroup is called.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ApplicationGroupPicker : AhTextInput
    {
        public ApplicationGroupPicker()
            : this(DB.ApplicationGroups_GetApplicationGroups())
        {
        }
        public ApplicationGroupPicker(IEnumerable<ApplicationGroups> groups)
        {
            this.Placeholder = "not in a group";
            this.AutoCompleteValues = Data.DB.ApplicationGroups_GetApplicationGroups().Select(g => g.ApplicationGroup_Name).ToArray();
        }

        /// <summary>
        /// Falls back to DB.Context.Default when no context is passed. It then hands the typed text
        /// to ApplicationGroups_GetOrCreateApplicationGroup and returns that call's nullable id
        /// unchanged.
        /// </summary>
        public int? GetOrCreateApplicationGroup(DB.Context db = null)
        {
            if (db == null) db = DB.Context.Default;
            return db.ApplicationGroups_GetOrCreateApplicationGroup(this.Value);
        }
    }
}
