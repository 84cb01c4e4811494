/*
 * Gives server edit pages an optional ServerId query argument and a server record loaded from the
 * database at most once per page instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    internal abstract class EditServerPageBase : BuildMasterSimplePage
    {
        private readonly Lazy<DB.Outputs.Servers_GetServer> getServer;

        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        public IList<Environments_Extended> ServerEnvironments => this.getServer.Value.Environments_Extended;

        protected Data.Tables.Servers Server => this.getServer.Value.Servers.FirstOrDefault();

        public EditServerPageBase()
        {
            // The lambda reads ServerId on first access rather than in the constructor, so it uses
            // a value set after construction. Server is null when no row comes back, e.g. when
            // ServerId is null.
            this.getServer = new Lazy<DB.Outputs.Servers_GetServer>(() => DB.Servers_GetServer(this.ServerId));
        }
    }
}
