// Replacement for the outside Privobex.Web library: writes a value as a JavaScript (JSON) literal.
using Newtonsoft.Json;

namespace Privobex.Web.Scripting
{
    public static class JsonExtensions
    {
        /// <summary>The value as JSON, with "&lt;/" escaped so it can stand inside a script element.</summary>
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value).Replace("</", "<\\/");
    }
}
