// Replacement for the outside Privobex.WindowsServices library: one failure action of a service.
using System;

namespace Privobex.WindowsServices
{
    public sealed class ServiceControllerAction
    {
        public ServiceControllerAction(ServiceControllerActionType type, TimeSpan delay)
        {
            this.Type = type;
            this.Delay = delay;
        }

        public ServiceControllerActionType Type { get; }
        public TimeSpan Delay { get; }
    }
}
