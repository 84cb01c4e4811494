using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    /// <summary>
    /// The editor of a legacy resource credential: resource credentials are secure credentials, so they
    /// are edited on <see cref="EditSecureCredentialsPage"/>.
    /// </summary>
    internal static class EditCredentialPage
    {
        public static string BuildUrl(Type componentType, int? applicationId, string returnUrl) => EditSecureCredentialsPage.BuildUrl(componentType, applicationId, returnUrl);
    }
}
