// Replacement for the outside Privobex.ServiceMessaging library (see ServiceMessenger.cs).
using System;

namespace Privobex.ServiceMessaging
{
    /// <summary>
    /// The messenger's endpoint and key on this machine; the program's shared configuration sets them
    /// when it is read (BuildMaster's SharedConfig).
    /// </summary>
    public static class MessengerConfig
    {
        public const string DefaultEndpoint = "tcp://127.0.0.1:4242";

        public static string Endpoint { get; set; } = DefaultEndpoint;
        public static string Key { get; set; }

        public static string GetKey() => Key;
        /// <summary>
        /// A server on the configured endpoint.
        /// </summary>
        public static ServiceMessenger GetInternalServer() => ServiceMessenger.CreateServer(AH.CoalesceString(Endpoint, DefaultEndpoint), GetKey);
        /// <summary>
        /// A client of the server on the configured endpoint.
        /// </summary>
        public static ServiceMessenger GetInternalClient() => ServiceMessenger.CreateClient(AH.CoalesceString(Endpoint, DefaultEndpoint), GetKey);
    }
}
