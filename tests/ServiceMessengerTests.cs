/*
 * Checks a message round trip. A server and a client share one loopback TCP endpoint and the same
 * key function. The server maps AddMessage to SumResponse, and the client awaits the sum of 2 and
 * 3.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Privobex.ServiceMessaging;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public class ServiceMessengerTests
    {
        public sealed class AddMessage : ServiceMessage
        {
            public AddMessage(int a, int b)
            {
                this.A = a;
                this.B = b;
            }

            public int A { get; }
            public int B { get; }
        }

        public sealed class SumResponse
        {
            public int Sum { get; set; }
        }

        [Fact]
        public async Task ClientGetsTheServerHandlersResponseOverLoopback()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped at once, so only the
            // port number is kept for the messenger endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var endpoint = "tcp://127.0.0.1:" + port;

            using (var server = ServiceMessenger.CreateServer(endpoint, () => "secret"))
            using (var client = ServiceMessenger.CreateClient(endpoint, () => "secret"))
            {
                // The handler is added before Start; the client sends only after both.
                server.AddHandler<AddMessage, SumResponse>(m => new SumResponse { Sum = m.A + m.B });
                server.Start();

                var response = await client.SendMessageWithResponseAsync<SumResponse>(new AddMessage(2, 3));

                Assert.Equal(5, response.Sum);
            }
        }
    }
}
