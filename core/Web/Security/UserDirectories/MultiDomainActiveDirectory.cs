// Stand-in: a sign-in service that is not rebuilt here. It would look users and groups up in
// the Active Directory domains of a forest; this one reaches no server and finds no users or groups.
using System;
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Web.Security.UserDirectories
{
    [DisplayName("Active Directory (Multiple Domains)")]
    public sealed class MultiDomainActiveDirectory : UserDirectory
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public override IUserDirectoryUser TryGetUser(string userName) => this.NotFound(userName);
        public override IUserDirectoryGroup TryGetGroup(string groupName)
        {
            this.NotFound(groupName);
            return null;
        }
        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password) => this.NotFound(userName);

        /// <summary>The domains the forest trusts: none, as no domain controller can be reached.</summary>
        public string[] GetTrustedDomains()
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(MessageLevel.Debug, "No domain controller is available; no trusted domains were found."));
            return new string[0];
        }

        private IUserDirectoryUser NotFound(string name)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(MessageLevel.Debug, "No directory server is available; \"" + name + "\" was not found."));
            return null;
        }
    }
}
