// Replacement for the outside Privobex.WindowsServices library: what the service control manager
// does when a service fails, in order of failure.
using System.Collections.Generic;

namespace Privobex.WindowsServices
{
    public sealed class ServiceFailureActions
    {
        public ServiceFailureActions(string rebootMessage, ServiceControllerAction[] actions)
        {
            this.RebootMessage = rebootMessage;
            this.Actions = actions;
        }

        /// <summary>
        /// The message sent before a reboot action, or null for none.
        /// </summary>
        public string RebootMessage { get; }
        public IReadOnlyList<ServiceControllerAction> Actions { get; }
    }
}
