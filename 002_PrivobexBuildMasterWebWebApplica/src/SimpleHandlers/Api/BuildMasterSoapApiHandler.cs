/*
 * Sends any URL under /api/soap to the shared SOAP service handler, configured with a fixed name
 * string and exempt from license checks.
 */
using Privobex.Licensing;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api
{
    [RegexUrl("/api/soap", ".*")]
    [LicenseNotRequired]
    internal sealed class BuildMasterSoapApiHandler : SoapServiceHandlerBase
    {
        public BuildMasterSoapApiHandler()
            : base("Privobex.BuildMaster")
        {
        }
    }
}
