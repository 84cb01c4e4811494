namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    /// <summary>
    /// Where a legacy resource credential is taken up: it is a secure credential, so it opens on
    /// <see cref="EditSecureCredentialsPage"/>.
    /// </summary>
    internal static class ConvertLegacyResourceCredentialPage
    {
        public static string BuildUrl(int credentialId) => EditSecureCredentialsPage.BuildUrl(credentialId);
    }
}
