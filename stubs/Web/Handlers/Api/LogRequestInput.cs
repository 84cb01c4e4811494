// Replacement for the outside Privobex.Web library: one API request, as it is logged.
using System;

namespace Privobex.Web.Handlers.Api
{
    public sealed class LogRequestInput
    {
        /// <summary>The key's text as the request gave it.</summary>
        public string ApiKey { get; set; }
        public DateTimeOffset RequestDate { get; set; }
        public string RequestUrl { get; set; }
        public string RequestMethod { get; set; }
        public string RequestIpAddress { get; set; }
        public int? ResponseStatusCode { get; set; }
        public byte[] RequestBody { get; set; }
        public byte[] ResponseBody { get; set; }
    }
}
