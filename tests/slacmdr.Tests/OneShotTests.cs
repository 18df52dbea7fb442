/*
 * Runs slacmdr once per call with an address, a namespace and an operation such as -Play, or
 * -TestEndpoints. It checks the output, the exit code, the map file written to WorkDir and
 * StandIn's state afterwards. Two cases run without StandIn: no arguments, under a terminal, and
 * an unknown operation.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace slacmdr.Tests
{
    /// <summary>The one-shot commands of Program.Main, against the stand-in.</summary>
    public class OneShotTests
    {
        private readonly Slacmdr _slacmdr = new Slacmdr();

        [Fact]
        public void GetSourceListNumbersSourcesAndRecordsThem()
        {
            using var standIn = new StandIn();
            // Sources are numbered from 0 in StandIn's order, each with its type, id and device
            // id. The map gets one entry per source keyed by id and one per distinct device, hence
            // the count of 2.
            var (code, output) = _slacmdr.Run(null, "127.0.0.1", "groups", "-GetSourceList");
            Assert.Equal(0, code);
            Assert.Contains($"sla:>(0) :spotifyconnect ->[{StandIn.Spotify}]<- on  a1f0c3d2-0000-4000-8000-00000000d001", output);
            Assert.Contains($"sla:>(1) :optical ->[{StandIn.Optical}]<- on  a1f0c3d2-0000-4000-8000-00000000d001", output);
            Assert.Contains($"sla:>(2) :airplay2 ->[{StandIn.AirPlay}]<- on  b2e1d4c3-0000-4000-8000-00000000d002", output);
            var map = JObject.Parse(File.ReadAllText(_slacmdr.MapFile));
            Assert.Equal("optical", (string)map["Sources"]![StandIn.Optical]!["FriendlyName"]!);
            Assert.Equal(2, ((JObject)map["DeviceIds"]!).Count);
        }

        [Fact]
        public void PlaySourceTakesAnIndexOrAnIdAndReportsAnUnknownId()
        {
            using var standIn = new StandIn();
            // "1" is taken as a list index and StandIn.AirPlay as an id. "no-such-source" is still
            // sent, and StandIn's 404 surfaces as the error while the current source stays
            // unchanged.
            _slacmdr.Run(null, "127.0.0.1", "groups", "-PlaySource", "1");
            Assert.Equal(StandIn.Optical, standIn.CurrentSource);
            _slacmdr.Run(null, "127.0.0.1", "systems", "-PlaySource", StandIn.AirPlay);
            Assert.Equal(StandIn.AirPlay, standIn.CurrentSource);
            var (_, output) = _slacmdr.Run(null, "127.0.0.1", "devices", "-PlaySource", "no-such-source");
            Assert.Contains("[ERROR] OnPlaySource failed: Response status code does not indicate success: 404", output);
            Assert.Equal(StandIn.AirPlay, standIn.CurrentSource);
        }

        [Fact]
        public void PlayPauseAndVolumeStepsChangeTheDevice()
        {
            using var standIn = new StandIn();
            _slacmdr.Run(null, "127.0.0.1", "groups", "-Play");
            Assert.Equal("playing", standIn.PlayingState);
            _slacmdr.Run(null, "127.0.0.1", "groups", "-Pause");
            Assert.Equal("paused", standIn.PlayingState);
            // The volume starts at 30: up gives 35, and then two downs give 25.
            _slacmdr.Run(null, "127.0.0.1", "groups", "-VolUp");
            Assert.Equal(35, standIn.Volume);
            _slacmdr.Run(null, "127.0.0.1", "groups", "-VolDown");
            _slacmdr.Run(null, "127.0.0.1", "groups", "-VolDown");
            Assert.Equal(25, standIn.Volume);
        }

        [Fact]
        public void GetNowPlayingPrintsTheCurrentSource()
        {
            using var standIn = new StandIn();
            var (code, output) = _slacmdr.Run(null, "127.0.0.1", "systems", "-GetNowPlaying");
            Assert.Equal(0, code);
            Assert.Contains($"{{\"source\":{{\"deviceId\":\"a1f0c3d2-0000-4000-8000-00000000d001\",\"sourceId\":\"{StandIn.Spotify}\"", output);
            Assert.Contains("\"playingState\":\"paused\"", output);
        }

        [Fact]
        public void TestEndpointsMarksServedAndMissingRoutes()
        {
            using var standIn = new StandIn();
            var (_, output) = _slacmdr.Run(null, "-TestEndpoints", "127.0.0.1");
            // StandIn answers only paths under {namespace}/current/sources, so /devices gets 404.
            // .../current/play fails, since only .../current/playback/play is routed.
            Assert.Contains("❌ /devices: Response status code does not indicate success: 404", output);
            Assert.Contains("✅ /systems/current/sources: ", output);
            // The three sources are the ones StandIn holds.
            Assert.Contains("   📊 Found 3 sources", output);
            Assert.Contains("✅ /groups/current/sources/current/playback/pause: POST successful", output);
            Assert.Contains("❌ /groups/current/sources/current/play: ", output);
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndWaitsForAKey()
        {
            using var process = _slacmdr.Terminal();
            string? line;
            // Reads until the usage reaches its key prompt; a null line would mean output closed
            // before the prompt appeared.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Press any key to exit"))
            {
            }
            Assert.NotNull(line);
            // Still running after one second shows it waits for a key; one keystroke must then end
            // it with exit code 255.
            Assert.False(process.WaitForExit(1000));
            process.StandardInput.Write("x");
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(255, process.ExitCode);
        }

        [Fact]
        public void AnUnknownCombinationExits73Silently()
        {
            // An operation that no branch handles ends with code 73 and prints nothing.
            var (code, output) = _slacmdr.Run(null, "127.0.0.1", "groups", "-Nothing");
            Assert.Equal(73, code);
            Assert.Equal("", output);
        }
    }
}
