/*
 * Registers three provider callbacks on SDK when the module loads; each reads its rows from the
 * database and filters them as the caller enumerates. Credentials and secure resources are kept
 * when they are in the caller's scope and their persisted XML names a loaded type. Package sources
 * are the secure resources whose type is exactly UniversalPackageSource, with no scope filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Hands the database's credentials and secure resources to <see cref="SDK"/> as soon as this
    /// assembly is loaded (in the service and in the web application alike).
    /// </summary>
    internal static class SdkCredentialsInitializer
    {
        /// <summary>
        /// The module initializer runs before other code in the assembly is used, so the providers
        /// are set without an explicit call.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            SDK.CredentialsProvider = GetCredentials;
            SDK.SecureResourcesProvider = GetSecureResources;
            SDK.PackageSourcesProvider = GetPackageSources;
        }

        private static IEnumerable<SDK.CredentialsInfo> GetCredentials(CredentialResolutionContext context)
        {
            return from c in DB.Credentials_GetCredentials()
                   where InScope(c.Application_Id, c.Environment_Id, context)
                   let type = GetPersistedType(c.Configuration_Xml)
                   where type != null
                   select new SDK.CredentialsInfo
                   {
                       // Only credentials whose type derives from ResourceCredentials carry a
                       // legacy type name.
                       Id = c.Credential_Id,
                       Name = c.Credential_Name,
                       InstanceType = type,
                       ApplicationId = c.Application_Id,
                       EnvironmentId = c.Environment_Id,
                       LegacyResourceCredentialTypeName = typeof(ResourceCredentials).IsAssignableFrom(type) ? type.FullName : null
                   };
        }

        private static IEnumerable<SDK.SecureResourceInfo> GetSecureResources(CredentialResolutionContext context)
        {
            return from r in DB.SecureResources_GetSecureResources()
                   where InScope(r.Application_Id, r.Environment_Id, context)
                   let type = GetPersistedType(r.Configuration_Xml)
                   where type != null
                   select ToInfo(r, type);
        }

        /// <summary>The secure resources that are universal package sources, with their feed URLs.</summary>
        private static IEnumerable<SDK.PackageSourceInfo> GetPackageSources()
        {
            // The type must equal UniversalPackageSource, not merely derive from it, and the XML
            // is deserialized again per source for its FeedUrl.
            return from r in DB.SecureResources_GetSecureResources()
                   where GetPersistedType(r.Configuration_Xml) == typeof(UniversalPackageSource)
                   select new SDK.PackageSourceInfo
                   {
                       ResourceInfo = ToInfo(r, typeof(UniversalPackageSource)),
                       PackageType = AttachedPackageType.ProGet,
                       FeedUrl = Persistence.DeserializeFromPersistedObjectXml<UniversalPackageSource>(r.Configuration_Xml).FeedUrl
                   };
        }

        private static SDK.SecureResourceInfo ToInfo(Data.Tables.SecureResources r, System.Type type) => new SDK.SecureResourceInfo
        {
            Id = r.SecureResource_Id,
            Name = r.SecureResource_Name,
            InstanceType = type,
            ApplicationId = r.Application_Id,
            EnvironmentId = r.Environment_Id,
            CredentialName = r.Credential_Name
        };

        /// <summary>Global items, and with a scope those of its application and environment (or of none).</summary>
        private static bool InScope(int? applicationId, int? environmentId, CredentialResolutionContext context)
        {
            // Without a context, every item is in scope.
            if (context == null)
                return true;
            // An application-bound item needs the same application; an environment-bound item
            // passes when the context has no environment or the same one. E.g. an item of app 5,
            // env 2: context app 5 with no environment passes, app 5 env 3 fails, app 7 fails.
            return (applicationId == null || applicationId == context.ApplicationId)
                && (environmentId == null || context.EnvironmentId == null || environmentId == context.EnvironmentId);
        }

        /// <summary>The type named by persisted object XML (element name and Assembly attribute), or null when it is not loaded.</summary>
        private static System.Type GetPersistedType(string xml)
        {
            try
            {
                // The root element's local name is the type name, and its Assembly attribute, when
                // present, limits the search to assemblies of that simple name; the first loaded
                // assembly defining the type wins.
                var element = XElement.Parse(xml);
                var typeName = element.Name.LocalName;
                var assemblyName = (string)element.Attribute("Assembly");
                return System.AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => assemblyName == null || a.GetName().Name == assemblyName)
                    .Select(a => a.GetType(typeName, false))
                    .FirstOrDefault(t => t != null);
            }
            catch (System.Xml.XmlException)
            {
                // Malformed XML counts as an unknown type, so the item is skipped.
                return null;
            }
        }
    }
}
