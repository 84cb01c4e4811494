using Privobex.Extensions.Credentials;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    /// <summary>
    /// Where a private key credential is created: a private key is a secure credential, so it is
    /// entered on <see cref="EditSecureCredentialsPage"/>.
    /// </summary>
    internal static class CreatePrivateKeyPage
    {
        public static string BuildUrl(ApplicationId applicationId) => EditSecureCredentialsPage.BuildUrl(typeof(PrivateKeyCredentials), applicationId, null);
    }
}
