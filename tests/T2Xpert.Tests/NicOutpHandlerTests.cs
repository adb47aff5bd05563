/*
 * Tests when NicOutpHandler's UDP output counts as running: GetUdpLocalNicBitrate reads -1 until a
 * start succeeds and again after a stop.
 */
using Xunit;

namespace T2Xpert.Tests
{
    /// <summary>
    /// NicOutpHandler is the IP forwarding output, on the device stand-in in stubs/.
    /// </summary>
    public class NicOutpHandlerTests
    {
        [Fact]
        public void ABitrateSetWhileStoppedIsAppliedAtTheNextStart()
        {
            var nic = new NicOutpHandler();
            nic.Attach();

            nic.SetUdpLocalNicBitrate(5000000);
            // The rate is only stored while stopped; it shows up once StartUdpLocalNic succeeds.
            Assert.Equal(-1, nic.GetUdpLocalNicBitrate());

            nic.StartUdpLocalNic("127.0.0.1", 5000);
            Assert.Equal(5000000, nic.GetUdpLocalNicBitrate());

            nic.StopUdpLocalNic();
            Assert.Equal(-1, nic.GetUdpLocalNicBitrate());
        }

        [Fact]
        public void AStartNeedsAnAttachedChannel()
        {
            var nic = new NicOutpHandler();
            nic.StartUdpLocalNic("127.0.0.1", 5000);
            Assert.Equal(-1, nic.GetUdpLocalNicBitrate());

            nic.Attach();
            // Detaching before the start leaves no attached channel, so the start below does
            // nothing.
            nic.Detach();
            nic.StartUdpLocalNic("127.0.0.1", 5000);
            Assert.Equal(-1, nic.GetUdpLocalNicBitrate());
        }
    }
}
