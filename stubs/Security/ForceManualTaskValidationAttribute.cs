// Replacement for the outside Privobex.Security library: marks an AJAX method that checks the
// user's privileges itself, so the application's module checks no task attributes for it.
using System;

namespace Privobex.Security
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ForceManualTaskValidationAttribute : Attribute
    {
    }
}
