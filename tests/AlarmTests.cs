/*
 * Checks that an event raised through the native entry point reaches every client connected to
 * port 5568 as a 12-byte frame. It also checks that a client leaving neither stops delivery to the
 * others nor keeps a later client from receiving. Each test waits a fixed half second before
 * raising an event, so service threads can advise or unadvise first.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace OCAPIServer.Tests
{
    public class AlarmTests
    {
        /// <summary>
        /// The controller stand-in's way to raise an event to every advised listener.
        /// </summary>
        [DllImport("OCAPI.dll")]
        private static extern void OCAPIRaiseEvent(int nEventID, int nParam);

        private static void AssertEvent(TestClient client, int nEventID, int nParam)
        {
            // The event frame's start packet has Length 12, CmdID 1 and Reserved 0. The payload
            // follows the layout of MMI_Request_OnEventCallParams: function ID 1, then the event
            // ID, then the parameter, each a 32-bit int.
            Assert.Equal(new uint[] { 12, 1, 0 }, client.ReadHeader());
            byte[] payload = client.Read(12);
            Assert.Equal(new[] { 1, nEventID, nParam }, new[] { System.BitConverter.ToInt32(payload, 0),
                                                              System.BitConverter.ToInt32(payload, 4),
                                                              System.BitConverter.ToInt32(payload, 8) });
        }

        /// <summary>
        /// Gives the service threads time to advise, or to unadvise after a client left.
        /// </summary>
        private static void Settle()
        {
            Thread.Sleep(500);
        }

        [Fact]
        public void AnEventReachesEveryAlarmClient()
        {
            ServiceTests.WithServer(() =>
            {
                using (TestClient first = new TestClient(5568))
                using (TestClient second = new TestClient(5568))
                {
                    Settle();
                    // One raise must arrive on both connections, so the event goes to each advised
                    // client rather than to one.
                    OCAPIRaiseEvent(5, 7);
                    AssertEvent(first, 5, 7);
                    AssertEvent(second, 5, 7);
                }
            });
        }

        [Fact]
        public void AfterAClientLeavesEventsReachTheOthersAndTheServerGoesOn()
        {
            ServiceTests.WithServer(() =>
            {
                // This client is not in a using block, so it can be closed midway while the other
                // client stays open.
                TestClient leaving = new TestClient(5568);
                using (TestClient staying = new TestClient(5568))
                {
                    Settle();
                    leaving.Dispose();
                    // The second wait lets the departed client's service unadvise before the next
                    // event, which must still reach the remaining client.
                    Settle();
                    OCAPIRaiseEvent(6, 8);
                    AssertEvent(staying, 6, 8);

                    // A client that joins after another left must be advised too, and the earlier
                    // client must keep receiving.
                    using (TestClient joining = new TestClient(5568))
                    {
                        Settle();
                        OCAPIRaiseEvent(9, 1);
                        AssertEvent(staying, 9, 1);
                        AssertEvent(joining, 9, 1);
                    }
                }
            });
        }
    }
}
