// Replacement for the outside Privobex.ServiceMessaging library (see ServiceMessenger.cs).
using System;

namespace Privobex.ServiceMessaging
{
    /// <summary>
    /// Base class of every message that the service and the web application send each other. A message
    /// is sent as JSON, so its members are public properties or constructor parameters.
    /// </summary>
    [Serializable]
    public abstract class ServiceMessage
    {
    }
}
