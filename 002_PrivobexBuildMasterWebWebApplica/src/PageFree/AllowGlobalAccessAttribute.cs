/*
 * Marks an application handler class as servable on global URLs as well as application URLs.
 */
using System;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    internal sealed class AllowGlobalAccessAttribute : Attribute
    {
        public AllowGlobalAccessAttribute()
        {
        }
    }
}
