using System;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// An [AjaxMethod] that throws answers with status 500 and the exception's message as plain
    /// text, for the calling script to show.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class WriteExceptionsAsTextAttribute : Attribute
    {
    }
}
