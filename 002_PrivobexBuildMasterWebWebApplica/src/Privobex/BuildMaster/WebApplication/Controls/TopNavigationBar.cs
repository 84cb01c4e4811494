using System;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.WebApplication.Controls
{
    internal sealed class TopNavigationBar : Div
    {
        /// <summary>
        /// Nullable, so a bar built without an application has no application scope.
        /// </summary>
        private ApplicationId? ApplicationId { get; }
    }
}
