/*
 * Keeps one messenger client per service node read from the database, keyed by node id, plus a
 * list of node ids that puts the primary first. UpdateAsync rebuilds both under syncLock, keeping
 * clients whose endpoint is unchanged, and disposes the dropped ones after releasing the lock.
 * Sends take a snapshot of the clients through GetClientsAsync, which reads the nodes on first
 * use, and then talk to the nodes outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The messenger client of a web node in high availability or load balancing mode: one client for
    /// each service node registered in the database, at the node's messenger endpoint.
    /// </summary>
    public sealed class AggregateServiceMessengerClient : ServiceMessenger
    {
        private readonly object syncLock = new object();
        private Dictionary<int, NodeClient> clients = new Dictionary<int, NodeClient>();
        /// <summary>
        /// Node ids in send order. This list can hold ids that clients no longer has, so readers
        /// filter it against clients.
        /// </summary>
        private List<int> order = new List<int>();

        /// <summary>
        /// Reads the service nodes again; a node whose endpoint changed gets a new client, and with
        /// <paramref name="reconnect"/> every node does.
        /// </summary>
        public async Task UpdateAsync(bool reconnect)
        {
            // The nodes are read before the lock is taken, since an await cannot happen inside a
            // lock block.
            var nodes = await DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false);
            var old = new List<ServiceMessenger>();
            lock (this.syncLock)
            {
                var updated = new Dictionary<int, NodeClient>();
                foreach (var node in nodes)
                {
                    // A node with no endpoint of its own uses the configured default endpoint.
                    var endpoint = node.GetMessengerEndpoint(true);
                    if (string.IsNullOrWhiteSpace(endpoint))
                        endpoint = MessengerConfig.Endpoint;

                    // A client is kept only when its endpoint string is the same. For example, if
                    // node 2 moves to another port, it gets a new client and its old one is
                    // disposed below.
                    if (!reconnect && this.clients.TryGetValue(node.ClusterNode_Id, out var existing) && existing.Endpoint == endpoint)
                    {
                        updated[node.ClusterNode_Id] = existing;
                        continue;
                    }

                    // Each new client takes the aggregate's response timeout and hands incoming
                    // service messages to the aggregate's own handler.
                    var client = CreateClient(endpoint, MessengerConfig.GetKey);
                    client.ResponseTimeout = this.ResponseTimeout;
                    client.AddHandler<ServiceMessage>(m => this.Handle(m));
                    updated[node.ClusterNode_Id] = new NodeClient(endpoint, client);
                }

                // An old client is disposed when its node is gone or its entry was replaced. Kept
                // entries are the same NodeClient object, so the reference comparison leaves them
                // out.
                old.AddRange(this.clients.Where(c => !updated.TryGetValue(c.Key, out var u) || u != c.Value).Select(c => c.Value.Messenger));
                this.clients = updated;
                this.order = nodes.OrderByDescending(n => n.Primary_Indicator).Select(n => n.ClusterNode_Id).ToList();
            }

            // Disposal runs outside the lock, after the new map is already in place.
            foreach (var m in old)
                m.Dispose();
        }

        /// <summary>
        /// Sends the message to one service node and returns its handler's response.
        /// </summary>
        public Task<object> SendMessageWithResponseAsync(int clusterNodeId, ServiceMessage message)
        {
            // This lookup does not read the nodes. An id unknown to the last update throws here,
            // before any task is returned.
            NodeClient client;
            lock (this.syncLock)
                this.clients.TryGetValue(clusterNodeId, out client);

            if (client == null)
                throw new ArgumentException($"No service node with ID {clusterNodeId} is known to the messenger.", nameof(clusterNodeId));

            return client.Messenger.SendMessageWithResponseAsync<object>(message);
        }

        /// <summary>
        /// Start blocks until the first read of the nodes has finished.
        /// </summary>
        public override void Start() => this.UpdateAsync(false).GetAwaiter().GetResult();
        /// <summary>
        /// Sends the message to every service node; fails only when no node took it.
        /// </summary>
        public override async Task SendMessageAsync(ServiceMessage message)
        {
            Exception error = null;
            bool sent = false;
            // With three nodes where two throw, the message still counts as sent. Only the last
            // exception is kept, and it is thrown only when every node failed.
            foreach (var client in await this.GetClientsAsync().ConfigureAwait(false))
            {
                try
                {
                    await client.SendMessageAsync(message).ConfigureAwait(false);
                    sent = true;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }

            if (!sent)
                throw error ?? new IOException("No service node is registered.");
        }
        /// <summary>
        /// Asks the primary service node first, then the others, and returns the first answer.
        /// </summary>
        public override async Task<TResponse> SendMessageWithResponseAsync<TResponse>(ServiceMessage message)
        {
            Exception error = null;
            // Nodes are tried in order, primary first. A node that throws passes the message on to
            // the next, and only the last failure is rethrown.
            foreach (var client in await this.GetClientsAsync().ConfigureAwait(false))
            {
                try
                {
                    return await client.SendMessageWithResponseAsync<TResponse>(message).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }

            throw error ?? new IOException("No service node is registered.");
        }
        public override void Dispose()
        {
            List<NodeClient> old;
            lock (this.syncLock)
            {
                // The map is swapped for an empty one under the lock, and the clients are disposed
                // outside it.
                old = this.clients.Values.ToList();
                this.clients = new Dictionary<int, NodeClient>();
            }

            foreach (var c in old)
                c.Messenger.Dispose();
        }

        /// <summary>
        /// Returns a copy of the clients in send order, so callers can iterate without the lock
        /// while UpdateAsync may replace the map.
        /// </summary>
        private async Task<List<ServiceMessenger>> GetClientsAsync()
        {
            bool empty;
            lock (this.syncLock)
                empty = this.clients.Count == 0;

            if (empty)
                await this.UpdateAsync(false).ConfigureAwait(false);

            // Ids without a client are skipped, such as after Dispose empties the map.
            lock (this.syncLock)
                return this.order.Where(this.clients.ContainsKey).Select(id => this.clients[id].Messenger).ToList();
        }

        /// <summary>
        /// Remembers the endpoint each client was made for, which UpdateAsync compares to decide
        /// whether to keep that client.
        /// </summary>
        private sealed class NodeClient
        {
            public NodeClient(string endpoint, ServiceMessenger messenger)
            {
                this.Endpoint = endpoint;
                this.Messenger = messenger;
            }

            public string Endpoint { get; }
            public ServiceMessenger Messenger { get; }
        }
    }
}
