using System;
using System.Net;
using System.Threading;

namespace Privobex.BuildMaster.Web
{
    /// <summary>
    /// Chooses how the integrated web server's listener authenticates each request: Windows
    /// (Negotiate/NTLM) when integrated authentication is enabled, else anonymous, leaving sign-in
    /// to the web application. (Mono's HttpListener does not do Negotiate/NTLM; requests then pass
    /// as anonymous.)
    /// </summary>
    public static class IntegratedServerAuthenticator
    {
        /// <summary>
        /// After the setting could not be read (database unreachable), requests are anonymous for this
        /// long before the setting is tried again.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
        private static long retryAfterTicks;

        public static AuthenticationSchemes BuildMasterAuthenticationSchemeSelector(HttpListenerRequest request)
        {
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref retryAfterTicks))
                return AuthenticationSchemes.Anonymous;

            try
            {
                return BuildMasterConfig.Web.IntegratedAuthenticationEnabled
                    ? AuthenticationSchemes.IntegratedWindowsAuthentication
                    : AuthenticationSchemes.Anonymous;
            }
            catch (Exception)
            {
                Interlocked.Exchange(ref retryAfterTicks, DateTime.UtcNow.Add(RetryDelay).Ticks);
                return AuthenticationSchemes.Anonymous;
            }
        }
    }
}
