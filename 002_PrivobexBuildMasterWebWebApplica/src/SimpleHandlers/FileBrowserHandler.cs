/*
 * Answers folder-tree requests for browsing a server's file system and returns JSON nodes for
 * drives, folders and, if asked, files. ProcessRequestAsync first checks that the server exists.
 * It then applies GrantedAtLeastViewAccess when the EnforceServerRestrictions setting is on.
 * Finally it asks the service messenger for the drive list at the root path, or for the entries of
 * any other path. The nested ServerListHandler serves every server's ID and name at its own URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/_h/file-browser")]
    internal sealed class FileBrowserHandler : SimpleAsyncHandler
    {
        /// <summary>
        /// Tasks that each allow browsing. Entries whose viewAccess is false must be held
        /// system-wide, and entries whose viewAccess is true are checked for the server being
        /// browsed. The task names are also listed in the 403 message.
        /// </summary>
        private static IList<(BuildMasterSecuredTask task, bool viewAccess)> tasks = new (BuildMasterSecuredTask, bool)[]
        {
            (BuildMasterSecuredTask.ViewDefinitions, false),
            (BuildMasterSecuredTask.ViewOperations, false),
            (BuildMasterSecuredTask.ManagePipelineServerSettings, false),
            (BuildMasterSecuredTask.ManageSystemSettings, false),
            (BuildMasterSecuredTask.ViewBuilds, true),
            (BuildMasterSecuredTask.DeployToEnvironment, true),
            (BuildMasterSecuredTask.ManageReleases, true),
            (BuildMasterSecuredTask.CreateRelease, true),
            (BuildMasterSecuredTask.ViewDeployments, true),
            (BuildMasterSecuredTask.ViewDeploymentPlans, true),
            (BuildMasterSecuredTask.ViewOperationLogs, true),
            (BuildMasterSecuredTask.ViewInstalledSoftware, true),
            (BuildMasterSecuredTask.ViewQuickDeployments, true),
            (BuildMasterSecuredTask.PromoteRelease, true),
            (BuildMasterSecuredTask.ViewServerConfiguration, true),
            (BuildMasterSecuredTask.ViewInfrastructure, true),
            (BuildMasterSecuredTask.ViewReleases, true),
        };

        protected override string ResponseContentType => "application/json";

        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            string path = AH.CoalesceString(context.Request.Form["path"], "/");
            int? serverId = AH.ParseInt(context.Request.Form["serverId"]);
            if (!serverId.HasValue)
                throw new HttpException(400, "ServerId parameter is not a valid integer.");

            var server = (await DB.Servers_GetServerAsync(serverId)).Servers.FirstOrDefault();
            if (server == null)
                throw new HttpException(400, string.Format("Server (ID={0}) was not found.", serverId));

            if (BuildMasterConfig.Agents.EnforceServerRestrictions && !GrantedAtLeastViewAccess(server.Server_Id))
            {
                throw new HttpException(
                    403,
                    string.Format("Not permitted to browse paths on server (ID={0}). Either have an administrator disable ", serverId) +
                    "\"Agents.EnforceServerRestrictions\", or grant at least one of the following task attributes at the system level or to an environment that contains this server: " +
                    string.Join(", ", tasks.Select(t => t.task.ToString())));
            }

            // Files are included only when the form's files value is "true" in any letter case;
            // otherwise only folders are returned.
            bool incluseFiles = string.Equals(context.Request.Form["files"], "true", StringComparison.OrdinalIgnoreCase);

            // A whitespace-only path is treated as the root, so it also shows the drive list.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = "/";
            }

            dynamic result = null;

            // The root path lists drives; if the drive lookup returns null, result stays null and
            // "/" is listed like any other folder below.
            if (result == null && path == "/")
            {
                var drives = (await BuildMasterServiceMessenger.GetServerDriveInfosAsync(serverId.Value));
                result = drives != null ? (from driveName in drives select new { text = driveName, id = driveName, hasChildren = true }).ToArray() : null;
            }

            if (result == null)
            {
                var infos = await BuildMasterServiceMessenger.GetServerFileSystemInfosAsync(serverId.Value, incluseFiles, path);
                if (infos != null)
                {
                    // Folders get hasChildren true and type "default", and files get type "file";
                    // when infos is null, the serialized result is JSON null.
                    result = from entry in infos
                             where incluseFiles || entry is Privobex.IO.SlimDirectoryInfo
                             select new
                             {
                                 text = entry.Name,
                                 id = entry.FullName,
                                 hasChildren = entry is Privobex.IO.SlimDirectoryInfo,
                                 type = entry is Privobex.IO.SlimFileInfo ? "file" : "default"
                             };
                }
            }

            var serializer = JsonSerializer.CreateDefault();
            serializer.Serialize(context.Response.Output, result);
        }

        /// <summary>
        /// Returns true at the first task the user holds, checked system-wide or for this server
        /// according to its viewAccess flag; returns false only when none of the listed tasks is
        /// granted.
        /// </summary>
        private static bool GrantedAtLeastViewAccess(int serverId)
        {
            foreach (var task in tasks)
            {
                if (task.viewAccess)
                {
                    if (!WebUserContext.CanPerformTask(task.task, serverId: serverId))
                        continue;
                }
                else
                {
                    if (!WebUserContext.CanPerformTask(task.task))
                        continue;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registered at its own URL, it returns every server's ID and name so a server can be
        /// chosen for browsing.
        /// </summary>
        [CanonicalUrl("/_h/file-browser/servers")]
        private sealed class ServerListHandler : SimpleAsyncHandler
        {
            protected override string ResponseContentType => "application/json";

            protected override async Task ProcessRequestAsync(HttpContext context)
            {
                var servers = (from s in await Data.DB.Servers_GetServersAsync()
                               select new
                               {
                                   id = s.Server_Id,
                                   text = s.Server_Name
                               }).ToArray();

                var serializer = JsonSerializer.CreateDefault();
                serializer.Serialize(context.Response.Output, servers);
            }
        }
    }
}
