/*
 * Builds one JObject of request arguments and binds it to the requested type with Json.NET. Query
 * string values go in first. For a JSON request the body is merged over them; for any other
 * non-GET request, form fields overwrite query values of the same name. Malformed JSON, a body
 * that isn't an object, and values that can't be converted to the target's properties all become
 * HTTP 400 errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Reads the arguments of a release API request: the JSON object in the body of a JSON request,
    /// otherwise the query string and form values (property names in any case).
    /// </summary>
    internal static class ApiRequestValues
    {
        public static T Read<T>(HttpRequest request) where T : new()
        {
            var values = new JObject();
            // Values without a name have a null key and are skipped.
            foreach (var key in request.QueryString.AllKeys.Where(k => k != null))
                values[key] = request.QueryString[key];

            if ((request.ContentType ?? string.Empty).StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                // The stream is rewound before reading, so an earlier read doesn't hide the body.
                // It is rewound again after, so later code can read the body too.
                request.InputStream.Position = 0;
                var text = new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding, false, 4096, true).ReadToEnd();
                request.InputStream.Position = 0;
                // An empty or whitespace body adds nothing, leaving only the query values.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    JToken body;
                    try
                    {
                        body = JToken.Parse(text);
                    }
                    catch (JsonReaderException ex)
                    {
                        throw new HttpException(400, "Invalid JSON: " + ex.Message);
                    }
                    if (body is not JObject obj)
                        throw new HttpException(400, "The request body must be a JSON object.");
                    // Body properties replace query values of the same name; e.g. ?releaseId=5
                    // with body {"releaseId":7} gives 7.
                    values.Merge(obj);
                }
            }
            else if (request.HttpMethod != "GET")
            {
                foreach (var key in request.Form.AllKeys.Where(k => k != null))
                    values[key] = request.Form[key];
            }

            try
            {
                // Query and form values are strings, so e.g. "5" is converted to an int property
                // here; a value that can't be converted becomes a 400.
                return values.ToObject<T>() ?? new T();
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
            {
                throw new HttpException(400, "Invalid arguments: " + ex.Message);
            }
        }
    }
}
