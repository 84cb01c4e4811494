namespace Privobex.Web.PageFree
{
    /// <summary>How a URL answers by sending the browser to another one.</summary>
    public enum RedirectType
    {
        None,
        Temporary,
        Permanent
    }
}
