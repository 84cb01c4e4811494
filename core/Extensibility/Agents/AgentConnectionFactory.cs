/*
 * Maps agent configuration types to connection factories in a process-wide concurrent dictionary:
 * Register fills it and CreateAsync reads it. The static constructor registers the local agent
 * before any other use, so LocalAgent configurations connect with no setup. Every other agent type
 * needs a Register call before CreateAsync can connect it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Makes the connection for an agent configuration, by the connection factory registered for its
    /// type; the local agent needs no registration.
    /// </summary>
    public static class AgentConnectionFactory
    {
        private static readonly ConcurrentDictionary<Type, Func<BuildMasterAgent, Task<Agent>>> factories = new ConcurrentDictionary<Type, Func<BuildMasterAgent, Task<Agent>>>();

        static AgentConnectionFactory()
        {
            Register<LocalAgent>(_ => Task.FromResult<Agent>(new LocalAgentConnection()));
        }

        public static void Register<TAgent>(Func<TAgent, Task<Agent>> factory) where TAgent : BuildMasterAgent
        {
            if (factory == null)
                throw new ArgumentNullException(nameof(factory));

            // The indexer replaces any factory already held for TAgent, so the last registration
            // wins. CreateAsync passes only configurations of TAgent or a type derived from it, so
            // the cast holds for those lookups.
            factories[typeof(TAgent)] = a => factory((TAgent)a);
        }

        public static Task<Agent> CreateAsync(BuildMasterAgent configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            // Walks from the concrete type up through its base types, so the most derived
            // registration wins. For example, a factory registered for BuildMasterAgent would
            // serve every agent type that has none of its own.
            for (var type = configuration.GetType(); type != null; type = type.BaseType)
            {
                if (factories.TryGetValue(type, out var factory))
                    return factory(configuration);
            }

            throw new NotSupportedException($"No connection factory is registered for {configuration.GetType().Name}.");
        }
    }
}
