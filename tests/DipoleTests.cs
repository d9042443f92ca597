/*
 * Exercises the Dipole service on port 5566. A request comes back as a reply header followed by
 * the echoed function ID and data. PLC bit SBit[99] stays set while any Dipole client is
 * connected. The end of one Dipole connection closes the Alarm connection from the same client
 * address. An idle connection closes after the TimeOut read from DipoleConfig.xml.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Syntec.OpenCNC;
using Xunit;

namespace OCAPIServer.Tests
{
    public class DipoleTests
    {
        private static void AssertKernelRoundTrip(TestClient client, string szData)
        {
            byte[] data = Encoding.ASCII.GetBytes(szData);
            // CmdID 4 and Reserved 77 are echoed, and Length counts the 2-byte function ID plus
            // the data. For example, the 13 bytes of "first request" give Length 15. The payload
            // is function ID 7 as little-endian bytes 7, 0, followed by the same data.
            client.Request(4, 77, 7, data);
            Assert.Equal(new uint[] { (uint)data.Length + 2, 4, 77 }, client.ReadHeader());
            Assert.Equal(new byte[] { 7, 0 }, client.Read(2));
            Assert.Equal(data, client.Read(data.Length));
        }

        [Fact]
        public void ARequestGoesThroughTheKernelAndBackTwiceOnOneConnection()
        {
            ServiceTests.WithServer(() =>
            {
                using (TestClient client = new TestClient(5566))
                {
                    AssertKernelRoundTrip(client, "first request");
                    AssertKernelRoundTrip(client, "second");
                }
            });
        }

        [Fact]
        public void SBit99IsSetWhileADipoleClientIsConnected()
        {
            ServiceTests.WithServer(() =>
            {
                TestClient first = new TestClient(5566);
                AssertKernelRoundTrip(first, "a");
                using (TestClient second = new TestClient(5566))
                {
                    AssertKernelRoundTrip(second, "b");
                    Assert.Equal(1, Cnc.PLC.SBit[99]);
                    first.Dispose();
                    // Closing one of two clients must leave the bit set for the whole half second,
                    // so Until times out and returns false. The bit may clear only after the
                    // second client is gone as well.
                    Assert.False(Wait.Until(() => Cnc.PLC.SBit[99] == 0, 500));
                }
                Assert.True(Wait.Until(() => Cnc.PLC.SBit[99] == 0));
            });
        }

        [Fact]
        public void TheEndOfADipoleConnectionShutsDownTheOtherServicesOfItsAddress()
        {
            ServiceTests.WithServer(() =>
            {
                using (TestClient dipole = new TestClient(5566))
                using (TestClient otherDipole = new TestClient(5566))
                using (TestClient alarm = new TestClient(5568))
                using (TestClient otherAddressUpdate = new TestClient(5570, "127.0.0.2"))
                {
                    AssertKernelRoundTrip(dipole, "a");
                    AssertKernelRoundTrip(otherDipole, "b");
                    ServiceTests.AssertRoundTrip(otherAddressUpdate, 1, 0);
                    dipole.Dispose();

                    // IsClosed waits up to the 5-second read timeout. The Alarm connection from
                    // the closed Dipole's address must be shut, while the second Dipole connection
                    // and the other address's Update connection keep answering.
                    Assert.True(alarm.IsClosed());
                    AssertKernelRoundTrip(otherDipole, "c");
                    ServiceTests.AssertRoundTrip(otherAddressUpdate, 2, 0);
                }
            });
        }

        [Fact]
        public void AnIdleDipoleConnectionClosesAfterTheTimeOutOfTheSettingsFile()
        {
            Wait.InTempDir(szDir =>
            {
                // The settings file is read from the working directory, which InTempDir makes a
                // new folder, so it is written before WithServer opens the server.
                File.WriteAllText("DipoleConfig.xml", "<Config><TimeOut>1000</TimeOut></Config>");
                ServiceTests.WithServer(() =>
                {
                    using (TestClient client = new TestClient(5566))
                    {
                        AssertKernelRoundTrip(client, "a");
                        Stopwatch watch = Stopwatch.StartNew();
                        Assert.True(client.IsClosed());
                        // With TimeOut 1000, the close must come no sooner than 900 ms after the
                        // last reply. The 3000 ms upper bound leaves room for polling and
                        // scheduling.
                        Assert.InRange(watch.ElapsedMilliseconds, 900, 3000);
                    }
                });
            });
        }
    }
}
