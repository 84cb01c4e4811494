namespace System.Runtime.CompilerServices
{
    // net48 has no ModuleInitializerAttribute; the compiler recognizes it by name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Privobex.BuildMaster.Web.Security
{
    internal static class WebSecurityModuleInitializer
    {
        /// <summary>
        /// Hands BuildMaster's user directory and privileges to Privobex.Security.UserContext as soon as
        /// this assembly is loaded, so pages that ask UserContext first (the sign-in page) find them.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize() => BuildMasterUserContextProvider.Register();
    }
}
