// Replacement for the outside Privobex SDK library: the class of the SDK assembly whose [AjaxMethod]
// methods the web application registers. Members are added as callers need them.
namespace Privobex
{
    public static partial class SDK
    {
        /// <summary>The running product's version (set by the application at start-up).</summary>
        public static string ProductVersion => PrivobexLib.ApplicationVersion?.ToString() ?? "0.0";
        /// <summary>The name of the product running the SDK (set when the product starts).</summary>
        public static string ProductName => PrivobexLib.ApplicationName;

        /// <summary>The product's stored credentials visible in a scope; set by the product when it loads.</summary>
        public static System.Func<Privobex.Extensibility.Credentials.CredentialResolutionContext, System.Collections.Generic.IEnumerable<CredentialsInfo>> CredentialsProvider { get; set; }
        /// <summary>The product's stored secure resources visible in a scope; set by the product when it loads.</summary>
        public static System.Func<Privobex.Extensibility.Credentials.CredentialResolutionContext, System.Collections.Generic.IEnumerable<SecureResourceInfo>> SecureResourcesProvider { get; set; }

        /// <summary>The credentials of the scope (the global ones and those of its application; every one for none).</summary>
        public static System.Collections.Generic.IEnumerable<CredentialsInfo> GetCredentials(Privobex.Extensibility.Credentials.CredentialResolutionContext context = null) => CredentialsProvider?.Invoke(context) ?? new CredentialsInfo[0];
        /// <summary>The secure resources of the scope (the global ones and those of its application; every one for none).</summary>
        public static System.Collections.Generic.IEnumerable<SecureResourceInfo> GetSecureResources(Privobex.Extensibility.Credentials.CredentialResolutionContext context = null) => SecureResourcesProvider?.Invoke(context) ?? new SecureResourceInfo[0];
        public static System.Collections.Generic.IEnumerable<SecureResourceInfo> GetSecureResources(Privobex.Extensibility.SecureResources.ResourceResolutionContext context) =>
            GetSecureResources(context == null ? null : new Privobex.Extensibility.Credentials.CredentialResolutionContext(context.ApplicationId, context.EnvironmentId));

        public sealed class CredentialsInfo
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>The name, prefixed "global::" for a credential of no application.</summary>
            public string QualifiedName => this.ApplicationId == null ? "global::" + this.Name : this.Name;
            public System.Type InstanceType { get; set; }
            public int? ApplicationId { get; set; }
            public int? EnvironmentId { get; set; }
            /// <summary>The resource type name of a legacy resource credential; null for others.</summary>
            public string LegacyResourceCredentialTypeName { get; set; }
        }

        public sealed class SecureResourceInfo
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>The name, prefixed "global::" for a resource of no application.</summary>
            public string QualifiedName => this.ApplicationId == null ? "global::" + this.Name : this.Name;
            public System.Type InstanceType { get; set; }
            public int? ApplicationId { get; set; }
            public int? EnvironmentId { get; set; }
            public string CredentialName { get; set; }
        }
    }
}
