// Stand-in: no SMTP server is reached from this installation; every send fails with an SmtpException
// naming the configured host, as an unreachable server would.
using System;
using System.Net.Mail;

namespace Privobex.BuildMaster
{
    /// <summary>Sends mail through the configured SMTP server (stand-in: none can be reached).</summary>
    public sealed class BuildMasterSmtpClient : IDisposable
    {
        public BuildMasterSmtpClient(string host, int port, string userName, string password, bool enableSsl)
        {
            this.Host = host;
            this.Port = port;
            this.UserName = userName;
            this.Password = password;
            this.EnableSsl = enableSsl;
        }

        public string Host { get; }
        public int Port { get; }
        public string UserName { get; }
        public string Password { get; }
        public bool EnableSsl { get; }

        public void Send(MailMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (string.IsNullOrWhiteSpace(this.Host))
                throw new InvalidOperationException("SMTP host is not specified.");

            throw new SmtpException(SmtpStatusCode.ServiceNotAvailable, $"Unable to connect to the SMTP server {this.Host}:{this.Port}.");
        }

        public void Dispose()
        {
        }
    }
}
