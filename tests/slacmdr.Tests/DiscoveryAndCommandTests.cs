/*
 * Checks -Discover once while a named StandIn advertises over mDNS and once after it is gone. Also
 * checks the -command form, which takes an address, a namespace and an operation, against
 * StandIn's state and its request log.
 */
using Xunit;

namespace slacmdr.Tests
{
    /// <summary>-Discover over mDNS and -command, inside the test namespace.</summary>
    public class DiscoveryAndCommandTests
    {
        private readonly Slacmdr _slacmdr = new Slacmdr();

        [Fact]
        public void DiscoverFindsTheStandInOrSaysNoneAnswered()
        {
            // The name becomes the advertised instance "Test kitchen-ipcontrol"; after this block
            // disposes StandIn, discovery must find no host.
            using (var standIn = new StandIn("Test kitchen"))
            {
                var (code, output) = _slacmdr.Run(null, "-Discover");
                Assert.Equal(0, code);
                Assert.Contains("sla>=> Test kitchen-ipcontrol at 127.0.0.1 port 80 path /ipcontrol/v1", output);
            }
            Assert.Contains("sla>=> No Devialet IP Control host found", _slacmdr.Run(null, "-Discover").Output);
        }

        [Fact]
        public void CommandReachesTheDeviceAndRefusesAnUnknownOperation()
        {
            using var standIn = new StandIn();
            _slacmdr.Run(null, "-command", "127.0.0.1", "groups", "-play");
            Assert.Equal("playing", standIn.PlayingState);
            _slacmdr.Run(null, "-command", "127.0.0.1", "systems", "-pause");
            Assert.Equal("paused", standIn.PlayingState);
            _slacmdr.Run(null, "-command", "127.0.0.1", "devices", "-volUp");
            Assert.Equal(35, standIn.Volume);
            // "group" rather than "groups" still reaches the device: the volume goes from 35 back
            // to 30.
            _slacmdr.Run(null, "-command", "127.0.0.1", "group", "-volDown");
            Assert.Equal(30, standIn.Volume);
            Assert.Contains($"\"sourceId\":\"{StandIn.AirPlay}\"", _slacmdr.Run(null, "-command", "127.0.0.1", "groups", "-getsourcelist").Output);
            Assert.Contains($"[INFO] Current source ID: {StandIn.Spotify}", _slacmdr.Run(null, "-command", "127.0.0.1", "groups", "-getnowplaying").Output);
            // Drains the log, so the final Empty check covers only the two refused calls.
            standIn.Requests();
            var (code, output) = _slacmdr.Run(null, "-command", "127.0.0.1", "groups", "-mute");
            Assert.Contains("[ERROR] Unknown operation: -mute", output);
            (code, output) = _slacmdr.Run(null, "-command");
            Assert.Equal(0, code);
            Assert.Contains("[ERROR] Unknown operation: \n", output);
            Assert.Empty(standIn.Requests());
        }
    }
}
