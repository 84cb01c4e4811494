using System;
using System.Reflection;
using System.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.DP
{
    /// <summary>
    /// Answers the data endpoints of the assembly's data pages. This version of the web application has
    /// no data pages (nothing derives from a data page base), so it answers no URL.
    /// </summary>
    public sealed class DpEndPointHandler : Handler
    {
        public DpEndPointHandler(Assembly assembly)
        {
            this.Assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        public Assembly Assembly { get; }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args) => null;
    }
}
