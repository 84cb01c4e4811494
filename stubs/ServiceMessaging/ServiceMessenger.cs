// Replacement for the outside Privobex.ServiceMessaging library: the service's messenger over TCP on
// loopback. Each message travels as one frame (a 4-byte length, then UTF-8 JSON that names the
// message's type); a client's first frame carries the shared key, and the server drops a client whose
// key differs. The server answers every message with a reply frame (the handler's response, or its
// error), and can send messages to every connected client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    public abstract class ServiceMessenger : IDisposable
    {
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly Dictionary<Type, Func<ServiceMessage, object>> handlers = new Dictionary<Type, Func<ServiceMessage, object>>();

        /// <summary>
        /// A messenger that has no single endpoint of its own (one that relays to other messengers).
        /// </summary>
        protected ServiceMessenger()
        {
            this.KeyProvider = () => null;
        }
        private protected ServiceMessenger(string endpoint, Func<string> keyProvider)
        {
            this.Endpoint = ParseEndpoint(endpoint);
            this.KeyProvider = keyProvider ?? (() => null);
        }

        public IPEndPoint Endpoint { get; }
        /// <summary>
        /// How long a request waits for its response.
        /// </summary>
        public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(30);
        private protected Func<string> KeyProvider { get; }

        /// <summary>
        /// A server listening on the endpoint (for example tcp://127.0.0.1:4242) once started.
        /// </summary>
        public static ServiceMessenger CreateServer(string endpoint, Func<string> keyProvider) => new ServiceMessengerServer(endpoint, keyProvider);
        /// <summary>
        /// A client of the server at the endpoint; it connects when started or on its first send.
        /// </summary>
        public static ServiceMessenger CreateClient(string endpoint, Func<string> keyProvider) => new ServiceMessengerClient(endpoint, keyProvider);

        public void AddHandler<TMessage>(Action<TMessage> handler) where TMessage : ServiceMessage
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (this.handlers)
                this.handlers[typeof(TMessage)] = m => { handler((TMessage)m); return null; };
        }
        public void AddHandler<TMessage, TResponse>(Func<TMessage, TResponse> handler) where TMessage : ServiceMessage
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (this.handlers)
                this.handlers[typeof(TMessage)] = m => handler((TMessage)m);
        }

        public abstract void Start();
        /// <summary>
        /// Sends the message without waiting for its handling: a server sends it to every connected
        /// client, a client to its server.
        /// </summary>
        public void SendMessage(ServiceMessage message) => this.SendMessageAsync(message).GetAwaiter().GetResult();
        public abstract Task SendMessageAsync(ServiceMessage message);
        /// <summary>
        /// Sends the message to the server and returns the response of its handler.
        /// </summary>
        public TResponse SendMessageWithResponse<TResponse>(ServiceMessage message) => this.SendMessageWithResponseAsync<TResponse>(message).GetAwaiter().GetResult();
        public virtual Task<TResponse> SendMessageWithResponseAsync<TResponse>(ServiceMessage message) => throw new NotSupportedException("Only a client can wait for a response.");
        public abstract void Dispose();

        /// <summary>
        /// Calls the handler registered for the message's type (or a base type of it) and returns its
        /// response (null for a handler without one).
        /// </summary>
        protected object Handle(ServiceMessage message)
        {
            Func<ServiceMessage, object> handler = null;
            lock (this.handlers)
            {
                for (var type = message.GetType(); type != null && handler == null; type = type.BaseType)
                    this.handlers.TryGetValue(type, out handler);
            }

            if (handler == null)
                throw new InvalidOperationException($"No handler is registered for {message.GetType().Name}.");

            return handler(message);
        }

        private static IPEndPoint ParseEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentNullException(nameof(endpoint));
            if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, "tcp", StringComparison.OrdinalIgnoreCase) || uri.Port <= 0)
                throw new ArgumentException($"Invalid messenger endpoint \"{endpoint}\"; expected tcp://host:port.", nameof(endpoint));

            IPAddress address;
            if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                address = IPAddress.Loopback;
            else if (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out address))
                address = Dns.GetHostAddresses(uri.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6);

            return new IPEndPoint(address, uri.Port);
        }

        /// <summary>
        /// One frame on the wire.
        /// </summary>
        private protected sealed class Frame
        {
            public long Id { get; set; }
            public long? ReplyTo { get; set; }
            public string Key { get; set; }
            public ServiceMessage Message { get; set; }
            public object Response { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// A TCP connection that reads and writes frames; writes are serialized.
        /// </summary>
        private protected sealed class Connection : IDisposable
        {
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

            public Connection(TcpClient client)
            {
                this.client = client;
                this.client.NoDelay = true;
                this.stream = client.GetStream();
            }

            public async Task WriteAsync(Frame frame)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(frame, SerializerSettings));
                var buffer = new byte[bytes.Length + 4];
                BitConverter.GetBytes(bytes.Length).CopyTo(buffer, 0);
                bytes.CopyTo(buffer, 4);

                await this.writeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await this.stream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                }
                finally
                {
                    this.writeLock.Release();
                }
            }
            /// <summary>
            /// The next frame, or null when the other side has closed the connection.
            /// </summary>
            public async Task<Frame> ReadAsync()
            {
                var header = await this.ReadBytesAsync(4).ConfigureAwait(false);
                if (header == null)
                    return null;

                int length = BitConverter.ToInt32(header, 0);
                if (length < 0)
                    throw new InvalidDataException("Invalid frame length.");

                var body = await this.ReadBytesAsync(length).ConfigureAwait(false) ?? throw new EndOfStreamException();
                return JsonConvert.DeserializeObject<Frame>(Encoding.UTF8.GetString(body), SerializerSettings);
            }
            public void Dispose()
            {
                try { this.client.Close(); } catch { }
            }

            private async Task<byte[]> ReadBytesAsync(int count)
            {
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = await this.stream.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                    if (n == 0)
                    {
                        if (read == 0)
                            return null;
                        throw new EndOfStreamException();
                    }
                    read += n;
                }
                return buffer;
            }
        }

        private sealed class ServiceMessengerServer : ServiceMessenger
        {
            private readonly ConcurrentDictionary<Connection, bool> clients = new ConcurrentDictionary<Connection, bool>();
            private TcpListener listener;
            private long lastId;

            public ServiceMessengerServer(string endpoint, Func<string> keyProvider) : base(endpoint, keyProvider)
            {
            }

            public override void Start()
            {
                if (this.listener != null)
                    throw new InvalidOperationException("The messenger is already started.");

                this.listener = new TcpListener(this.Endpoint);
                this.listener.Start();
                Task.Run(this.AcceptAsync);
            }
            public override async Task SendMessageAsync(ServiceMessage message)
            {
                if (message == null)
                    throw new ArgumentNullException(nameof(message));

                var frame = new Frame { Id = Interlocked.Increment(ref this.lastId), Message = message };
                foreach (var client in this.clients.Keys.ToList())
                {
                    try
                    {
                        await client.WriteAsync(frame).ConfigureAwait(false);
                    }
                    catch
                    {
                        this.Drop(client);
                    }
                }
            }
            public override void Dispose()
            {
                try { this.listener?.Stop(); } catch { }
                foreach (var client in this.clients.Keys.ToList())
                    this.Drop(client);
            }

            private async Task AcceptAsync()
            {
                while (true)
                {
                    TcpClient tcp;
                    try
                    {
                        tcp = await this.listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (SocketException)
                    {
                        return;
                    }

                    _ = Task.Run(() => this.ServeAsync(new Connection(tcp)));
                }
            }
            private async Task ServeAsync(Connection connection)
            {
                try
                {
                    var hello = await connection.ReadAsync().ConfigureAwait(false);
                    if (hello == null || !string.Equals(hello.Key ?? string.Empty, this.KeyProvider() ?? string.Empty, StringComparison.Ordinal))
                    {
                        Logger.Warning("Messenger: a client with an invalid key was refused.");
                        connection.Dispose();
                        return;
                    }

                    this.clients[connection] = true;
                    if (hello.Message != null)
                        _ = Task.Run(() => this.ReplyAsync(connection, hello));

                    for (var frame = await connection.ReadAsync().ConfigureAwait(false); frame != null; frame = await connection.ReadAsync().ConfigureAwait(false))
                    {
                        if (frame.Message != null)
                        {
                            var request = frame;
                            _ = Task.Run(() => this.ReplyAsync(connection, request));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is JsonException)
                {
                }
                finally
                {
                    this.Drop(connection);
                }
            }
            private async Task ReplyAsync(Connection connection, Frame request)
            {
                var reply = new Frame { Id = Interlocked.Increment(ref this.lastId), ReplyTo = request.Id };
                try
                {
                    reply.Response = this.Handle(request.Message);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Messenger: error handling {request.Message.GetType().Name}: {ex.Message}");
                    reply.Error = ex.Message;
                }

                try
                {
                    await connection.WriteAsync(reply).ConfigureAwait(false);
                }
                catch
                {
                    this.Drop(connection);
                }
            }
            private void Drop(Connection connection)
            {
                this.clients.TryRemove(connection, out _);
                connection.Dispose();
            }
        }

        private sealed class ServiceMessengerClient : ServiceMessenger
        {
            private readonly SemaphoreSlim connectLock = new SemaphoreSlim(1, 1);
            private readonly ConcurrentDictionary<long, TaskCompletionSource<Frame>> pending = new ConcurrentDictionary<long, TaskCompletionSource<Frame>>();
            private Connection connection;
            private long lastId;
            private bool disposed;

            public ServiceMessengerClient(string endpoint, Func<string> keyProvider) : base(endpoint, keyProvider)
            {
            }

            public override void Start() => this.GetConnectionAsync().GetAwaiter().GetResult();
            public override async Task SendMessageAsync(ServiceMessage message)
            {
                if (message == null)
                    throw new ArgumentNullException(nameof(message));

                var connection = await this.GetConnectionAsync().ConfigureAwait(false);
                await this.WriteAsync(connection, new Frame { Id = Interlocked.Increment(ref this.lastId), Message = message }).ConfigureAwait(false);
            }
            public override async Task<TResponse> SendMessageWithResponseAsync<TResponse>(ServiceMessage message)
            {
                if (message == null)
                    throw new ArgumentNullException(nameof(message));

                var connection = await this.GetConnectionAsync().ConfigureAwait(false);
                var frame = new Frame { Id = Interlocked.Increment(ref this.lastId), Message = message };
                var completion = new TaskCompletionSource<Frame>(TaskCreationOptions.RunContinuationsAsynchronously);
                this.pending[frame.Id] = completion;
                try
                {
                    await this.WriteAsync(connection, frame).ConfigureAwait(false);

                    if (await Task.WhenAny(completion.Task, Task.Delay(this.ResponseTimeout)).ConfigureAwait(false) != completion.Task)
                        throw new TimeoutException($"The service did not answer {message.GetType().Name} in time.");

                    var reply = await completion.Task.ConfigureAwait(false);
                    if (reply.Error != null)
                        throw new InvalidOperationException(reply.Error);

                    return reply.Response == null ? default : (TResponse)reply.Response;
                }
                finally
                {
                    this.pending.TryRemove(frame.Id, out _);
                }
            }
            public override void Dispose()
            {
                this.disposed = true;
                this.Disconnect(this.connection);
            }

            private async Task WriteAsync(Connection connection, Frame frame)
            {
                try
                {
                    await connection.WriteAsync(frame).ConfigureAwait(false);
                }
                catch
                {
                    this.Disconnect(connection);
                    throw;
                }
            }
            private async Task<Connection> GetConnectionAsync()
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(ServiceMessenger));

                var current = this.connection;
                if (current != null)
                    return current;

                await this.connectLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (this.connection != null)
                        return this.connection;

                    var tcp = new TcpClient(this.Endpoint.AddressFamily);
                    try
                    {
                        await tcp.ConnectAsync(this.Endpoint.Address, this.Endpoint.Port).ConfigureAwait(false);
                    }
                    catch
                    {
                        tcp.Close();
                        throw;
                    }

                    var connection = new Connection(tcp);
                    await connection.WriteAsync(new Frame { Id = Interlocked.Increment(ref this.lastId), Key = this.KeyProvider() }).ConfigureAwait(false);
                    this.connection = connection;
                    _ = Task.Run(() => this.ReceiveAsync(connection));
                    return connection;
                }
                finally
                {
                    this.connectLock.Release();
                }
            }
            private async Task ReceiveAsync(Connection connection)
            {
                try
                {
                    for (var frame = await connection.ReadAsync().ConfigureAwait(false); frame != null; frame = await connection.ReadAsync().ConfigureAwait(false))
                    {
                        if (frame.ReplyTo != null)
                        {
                            if (this.pending.TryGetValue(frame.ReplyTo.Value, out var completion))
                                completion.TrySetResult(frame);
                        }
                        else if (frame.Message != null)
                        {
                            try
                            {
                                this.Handle(frame.Message);
                            }
                            catch
                            {
                                // A message from the server that this client does not handle is ignored.
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is JsonException)
                {
                }
                finally
                {
                    this.Disconnect(connection);
                }
            }
            private void Disconnect(Connection connection)
            {
                if (connection == null)
                    return;

                Interlocked.CompareExchange(ref this.connection, null, connection);
                connection.Dispose();
                foreach (var id in this.pending.Keys.ToList())
                {
                    if (this.pending.TryGetValue(id, out var completion))
                        completion.TrySetException(new IOException("The connection to the service was closed."));
                }
            }
        }
    }
}
