using System;

namespace Privobex.BuildMaster.Web.WebApplication.Security
{
    /// <summary>
    /// Marks classes that skip integrated security.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class SkipIntegratedAuthenticationAttribute : Attribute
    {
    }
}
