/*
 * Tag box for choosing several servers by name and turning the chosen names back into server ids.
 * The constructor loads servers from the database, passing includeInactive as a YNIndicator. It
 * offers their names as tags, preselects the given servers and keeps a name-to-id map.
 * SelectedServerIdsCsv reads that map.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class MultipleServerSelector : TagTextBox
    {
        private readonly Dictionary<string, int> serverNameToIdMap;

        public MultipleServerSelector(IEnumerable<Tables.Servers> selectedServers = null, bool includeInactive = false)
        {
            var servers = DB.Servers_GetServers((YNIndicator)includeInactive);

            this.Tags = servers.Select(s => s.Server_Name);
            if (selectedServers != null)
                this.SelectedTags.AddRange(selectedServers.Select(s => s.Server_Name));
            this.Placeholder = "Select servers...";

            // Throws if two servers share a name; a selected tag not in this map is
            // left out of SelectedServerIdsCsv.
            serverNameToIdMap = servers.ToDictionary(s => s.Server_Name, s => s.Server_Id);
        }

        /// <summary>
        /// Example: selected tags "web1" and "db2" mapped to ids 4 and 7 give "4,7". No selection
        /// gives an empty string.
        /// </summary>
        public string SelectedServerIdsCsv => string.Join(",", this.SelectedTags.Where(tag => this.serverNameToIdMap.ContainsKey(tag)).Select(tag => this.serverNameToIdMap[tag].ToString()));
    }
}
