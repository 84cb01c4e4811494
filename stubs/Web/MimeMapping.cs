// Replacement for the outside Privobex.Web library: the content type of a file by its name.
namespace Privobex.Web
{
    public static class MimeMapping
    {
        public static string GetMimeMapping(string fileName) => System.Web.MimeMapping.GetMimeMapping(fileName ?? string.Empty);
    }
}
