/*
 * Tests the listeners and the request and reply framing on a server opened in-process. WithServer
 * closes the server even when an assertion fails, so the fixed ports are free for the next test.
 * The Update service on port 5570 answers each request with a bare start packet that echoes CmdID
 * and Reserved. A listener keeps at most four live connections, a Length of zero or above 2 MiB
 * drops the connection, and UDP port 8000 echoes datagrams.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace OCAPIServer.Tests
{
    /// <summary>
    /// The listeners and the framing, through OCAPIServer as Program opens it.
    /// </summary>
    public class ServiceTests
    {
        internal static void WithServer(System.Action action)
        {
            OCAPIServer server = new OCAPIServer();
            server.Open();
            try
            {
                action();
            }
            finally
            {
                server.Close();
            }
        }

        /// <summary>
        /// The payload is function ID 3 followed by "update". The reply must have Length 0 with
        /// CmdID and Reserved echoed, so for example Reserved 0xABCD0001 comes back unchanged.
        /// </summary>
        internal static void AssertRoundTrip(TestClient client, ushort nCmdID, uint nReserved)
        {
            client.Request(nCmdID, nReserved, 3, Encoding.ASCII.GetBytes("update"));
            Assert.Equal(new uint[] { 0, nCmdID, nReserved }, client.ReadHeader());
        }

        [Fact]
        public void UpdateRepliesWithABareHeaderTwiceOnOneConnection()
        {
            WithServer(() =>
            {
                using (TestClient client = new TestClient(5570))
                {
                    // Two requests on one connection show that it stays open and is served again
                    // after a reply.
                    AssertRoundTrip(client, 9, 0xABCD0001);
                    AssertRoundTrip(client, 10, 0xABCD0002);
                }
            });
        }

        [Fact]
        public void AFifthConnectionIsClosedUntilAPlaceIsFree()
        {
            WithServer(() =>
            {
                TestClient[] clients = new TestClient[4];
                for (int i = 0; i < clients.Length; i++)
                {
                    // Each round trip confirms that the connection got a service, not just an
                    // accepted socket, before the next client connects.
                    clients[i] = new TestClient(5570);
                    AssertRoundTrip(clients[i], 1, 0);
                }
                using (TestClient fifth = new TestClient(5570))
                {
                    // The listener still accepts the fifth socket but closes it at once, because
                    // four services are live.
                    Assert.True(fifth.IsClosed());
                }

                clients[0].Dispose();
                // A place frees only once the closed client's service removes itself, so new
                // connections are retried. A connection refused in the meantime fails its read
                // with an IOException, including EndOfStreamException, and counts as not yet.
                Assert.True(Wait.Until(() =>
                {
                    using (TestClient client = new TestClient(5570))
                    {
                        try
                        {
                            AssertRoundTrip(client, 1, 0);
                            return true;
                        }
                        catch (System.IO.IOException)
                        {
                            return false;
                        }
                    }
                }));
                for (int i = 1; i < clients.Length; i++)
                {
                    clients[i].Dispose();
                }
            });
        }

        [Theory]
        [InlineData(0u)]
        [InlineData(2u * 1024 * 1024 + 1)]
        public void AHeaderWithALengthOutOfRangeClosesTheConnection(uint nLength)
        {
            WithServer(() =>
            {
                using (TestClient client = new TestClient(5570))
                {
                    // Only the start packet is sent, so the server must close the connection on
                    // the Length alone rather than wait for a payload.
                    client.SendHeader(nLength, 1, 0);
                    Assert.True(client.IsClosed());
                }
            });
        }

        [Fact]
        public void ADatagramToTheDiscoveryPortComesBack()
        {
            WithServer(() =>
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Client.ReceiveTimeout = 500;
                    byte[] datagram = Encoding.ASCII.GetBytes("where are you");
                    IPEndPoint remoteEndPoint = null;
                    byte[] reply = null;
                    Assert.True(Wait.Until(() =>
                    {
                        // The datagram is resent on each try, since the UDP listener may not be
                        // bound yet and an unanswered datagram gets no reply. The 500 ms receive
                        // timeout ends each try.
                        client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 8000));
                        try
                        {
                            reply = client.Receive(ref remoteEndPoint);
                            return true;
                        }
                        catch (SocketException)
                        {
                            return false;
                        }
                    }));
                    Assert.Equal(datagram, reply);
                    // The reply coming from port 8000 tells the client where the server is.
                    Assert.Equal(8000, remoteEndPoint.Port);
                }
            });
        }
    }
}
