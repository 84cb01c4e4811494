// Stand-in: the SOAP web service over the application's stored procedures is not rebuilt; every
// request under its URL is answered 501 with a message naming the JSON APIs instead.
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Handlers.Api
{
    public abstract class SoapServiceHandlerBase : SimpleAsyncHandler
    {
        protected SoapServiceHandlerBase(string serviceNamespace) => this.ServiceNamespace = serviceNamespace;

        public string ServiceNamespace { get; }

        protected override Task ProcessRequestAsync(HttpContext context)
        {
            context.Response.StatusCode = 501;
            context.Response.ContentType = "text/plain";
            context.Response.Write($"The SOAP API ({this.ServiceNamespace}) is not available; use the JSON APIs under /api.");
            return Task.CompletedTask;
        }
    }
}
