/*
 * Provides the data access for credentials and secure resources. Static DB members forward to
 * Context.Default, and each entity has one shared select that LEFT JOINs Applications and
 * Environments, so rows with no application or environment still come back with null names. Each
 * create-or-update method picks INSERT when the id is null and UPDATE otherwise, and either way
 * returns the row id through Scalar. On both write paths an application id of 0 is stored as NULL,
 * and the ordering queries list those rows first within each name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Each static member here passes its arguments unchanged to the same-named method on the
        /// default context.
        /// </summary>
        public static List<Credentials_Extended> Credentials_GetCredentials() => Context.Default.Credentials_GetCredentials();
        public static Credentials_Extended Credentials_GetCredential(int? Credential_Id) => Context.Default.Credentials_GetCredential(Credential_Id);
        public static int Credentials_CreateOrUpdateCredential(string Credential_Name, int? Environment_Id, int? Application_Id, string Description_Text, string Configuration_Xml, bool? AllowFunctionAccess_Indicator, int? Credential_Id) => Context.Default.Credentials_CreateOrUpdateCredential(Credential_Name, Environment_Id, Application_Id, Description_Text, Configuration_Xml, AllowFunctionAccess_Indicator, Credential_Id);
        public static void Credentials_DeleteCredential(int Credential_Id) => Context.Default.Credentials_DeleteCredential(Credential_Id);

        public static List<SecureResources> SecureResources_GetSecureResources() => Context.Default.SecureResources_GetSecureResources();
        public static SecureResources SecureResources_GetSecureResource(int SecureResource_Id) => Context.Default.SecureResources_GetSecureResource(SecureResource_Id);
        public static Task<SecureResources> SecureResources_GetSecureResourceByNameAsync(string SecureResource_Name) => Context.Default.SecureResources_GetSecureResourceByNameAsync(SecureResource_Name);
        public static int SecureResources_CreateOrUpdateSecureResource(string SecureResource_Name, string SecureResource_Description, int? Application_Id, string Configuration_Xml, string Credential_Name, int? SecureResource_Id) => Context.Default.SecureResources_CreateOrUpdateSecureResource(SecureResource_Name, SecureResource_Description, Application_Id, Configuration_Xml, Credential_Name, SecureResource_Id);
        public static void SecureResources_DeleteSecureResource(int SecureResource_Id) => Context.Default.SecureResources_DeleteSecureResource(SecureResource_Id);

        partial class Context
        {
            /// <summary>
            /// Both joins are LEFT joins, so a credential with a null or unmatched application or
            /// environment is still returned, with a null name for that side.
            /// </summary>
            private const string CredentialSelect =
                "SELECT c.Credential_Id, c.Credential_Name, c.Configuration_Xml, c.Application_Id, a.Application_Name, c.Environment_Id, e.Environment_Name, c.AllowFunctionAccess_Indicator, c.Description_Text" +
                " FROM Credentials c LEFT JOIN Applications a ON a.Application_Id = c.Application_Id LEFT JOIN Environments e ON e.Environment_Id = c.Environment_Id";
            /// <summary>
            /// Built like CredentialSelect, but over SecureResources, and it also carries the
            /// Credential_Name each resource refers to.
            /// </summary>
            private const string SecureResourceSelect =
                "SELECT r.SecureResource_Id, r.SecureResource_Name, r.SecureResource_Description, r.Configuration_Xml, r.Credential_Name, r.Application_Id, a.Application_Name, r.Environment_Id, e.Environment_Name" +
                " FROM SecureResources r LEFT JOIN Applications a ON a.Application_Id = r.Application_Id LEFT JOIN Environments e ON e.Environment_Id = r.Environment_Id";

            /// <summary>
            /// Sorted by name, then by application name with nulls first; two credentials named
            /// Deploy, one global and one for an application, list the global one first.
            /// </summary>
            public List<Credentials_Extended> Credentials_GetCredentials() => this.Query<Credentials_Extended>(CredentialSelect + " ORDER BY c.Credential_Name, a.Application_Name NULLS FIRST");
            /// <summary>
            /// A null id binds as NULL, and SQL equality with NULL is never true, so no row can
            /// match.
            /// </summary>
            public Credentials_Extended Credentials_GetCredential(int? Credential_Id) => this.QueryFirst<Credentials_Extended>(CredentialSelect + " WHERE c.Credential_Id = @Credential_Id", new { Credential_Id });

            /// <summary>
            /// Creates the credential (no id) or updates it; a null <paramref name="AllowFunctionAccess_Indicator"/>
            /// keeps the stored flag (false for a new one). An application id of 0 is global.
            /// </summary>
            public int Credentials_CreateOrUpdateCredential(string Credential_Name, int? Environment_Id, int? Application_Id, string Description_Text, string Configuration_Xml, bool? AllowFunctionAccess_Indicator, int? Credential_Id) => this.Scalar<int>(
                Credential_Id == null
                    ? "INSERT INTO Credentials (Credential_Name, Environment_Id, Application_Id, Description_Text, Configuration_Xml, AllowFunctionAccess_Indicator)" +
                      " VALUES (@Credential_Name, @Environment_Id, NULLIF(@Application_Id, 0), @Description_Text, @Configuration_Xml, COALESCE(@AllowFunctionAccess_Indicator, FALSE)) RETURNING Credential_Id"
                    : "UPDATE Credentials SET Credential_Name = @Credential_Name, Environment_Id = @Environment_Id, Application_Id = NULLIF(@Application_Id, 0), Description_Text = @Description_Text," +
                      " Configuration_Xml = @Configuration_Xml, AllowFunctionAccess_Indicator = COALESCE(@AllowFunctionAccess_Indicator, AllowFunctionAccess_Indicator) WHERE Credential_Id = @Credential_Id RETURNING Credential_Id",
                new { Credential_Name, Environment_Id, Application_Id, Description_Text, Configuration_Xml, AllowFunctionAccess_Indicator, Credential_Id });

            /// <summary>
            /// Deletes by id only; the call returns nothing, so callers cannot tell whether a row
            /// existed.
            /// </summary>
            public void Credentials_DeleteCredential(int Credential_Id) => this.Execute("DELETE FROM Credentials WHERE Credential_Id = @Credential_Id", new { Credential_Id });

            /// <summary>
            /// Uses the same ordering as the credential list: by name, then global rows (null
            /// application name) first.
            /// </summary>
            public List<SecureResources> SecureResources_GetSecureResources() => this.Query<SecureResources>(SecureResourceSelect + " ORDER BY r.SecureResource_Name, a.Application_Name NULLS FIRST");
            public SecureResources SecureResources_GetSecureResource(int SecureResource_Id) => this.QueryFirst<SecureResources>(SecureResourceSelect + " WHERE r.SecureResource_Id = @SecureResource_Id", new { SecureResource_Id });

            /// <summary>The global resource of that name (any case).</summary>
            public Task<SecureResources> SecureResources_GetSecureResourceByNameAsync(string SecureResource_Name) => this.QueryFirstAsync<SecureResources>(
                SecureResourceSelect + " WHERE lower(r.SecureResource_Name) = lower(@SecureResource_Name) ORDER BY r.Application_Id NULLS FIRST LIMIT 1", new { SecureResource_Name });

            /// <summary>
            /// Follows the credential pattern: a null id inserts and returns the new id, while a
            /// non-null id updates that row and returns the same id. An application id of 0 is
            /// stored as NULL. The credential is referred to by name, not by id.
            /// </summary>
            public int SecureResources_CreateOrUpdateSecureResource(string SecureResource_Name, string SecureResource_Description, int? Application_Id, string Configuration_Xml, string Credential_Name, int? SecureResource_Id) => this.Scalar<int>(
                SecureResource_Id == null
                    ? "INSERT INTO SecureResources (SecureResource_Name, SecureResource_Description, Application_Id, Configuration_Xml, Credential_Name)" +
                      " VALUES (@SecureResource_Name, @SecureResource_Description, NULLIF(@Application_Id, 0), @Configuration_Xml, @Credential_Name) RETURNING SecureResource_Id"
                    : "UPDATE SecureResources SET SecureResource_Name = @SecureResource_Name, SecureResource_Description = @SecureResource_Description, Application_Id = NULLIF(@Application_Id, 0)," +
                      " Configuration_Xml = @Configuration_Xml, Credential_Name = @Credential_Name WHERE SecureResource_Id = @SecureResource_Id RETURNING SecureResource_Id",
                new { SecureResource_Name, SecureResource_Description, Application_Id, Configuration_Xml, Credential_Name, SecureResource_Id });

            /// <summary>
            /// Deletes only the SecureResources row; the credential it names is left untouched.
            /// </summary>
            public void SecureResources_DeleteSecureResource(int SecureResource_Id) => this.Execute("DELETE FROM SecureResources WHERE SecureResource_Id = @SecureResource_Id", new { SecureResource_Id });
        }
    }
}
