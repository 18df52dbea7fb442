using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace slacmdr.Tests
{
    /// <summary>The interactive console (-Connect), with its commands on standard input.</summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Device id of the third source in StandIn's list, the only source on its second device.
        /// </summary>
        private const string OnDevice2 = "b2e1d4c3-0000-4000-8000-00000000d002";

        private readonly Slacmdr _slacmdr = new Slacmdr();

        /// <summary>
        /// Every session must end with exit code 0, including one ended by exit, an empty line or
        /// end of input.
        /// </summary>
        private string Console(string commands)
        {
            var (code, output) = _slacmdr.Run(commands, "-Connect", "127.0.0.1");
            Assert.Equal(0, code);
            return output;
        }

        [Fact]
        public void HelpAliasAndAnUnrecognisedCommand()
        {
            // "help" and its alias "a" are each expected to print help text, checked through two
            // different lines of it.
            Assert.Contains("[exit | '<Enter>' | ctrl+C] - quit.", Console("help\n"));
            Assert.Contains("case|setvolume|vol - set volume to specific level", Console("a\n"));
            string output = Console("frobnicate\n");
            // An unknown command must put "Unrecognized Command" right after two prompts and
            // follow it with the help text, starting at its [help] line.
            Assert.StartsWith("sla>sla>->Unrecognized Command\n[help] - this", output);
            Assert.Contains("CLI Aliases ----", output);
        }

        [Fact]
        public void VersionShowsTheProduct()
        {
            string output = Console("ver\n");
            Assert.Contains("Product Name    : slaCmdr", output);
            Assert.Contains("Description     : slacmdr - pilot your phantom speakers from the command line.", output);
            Assert.Contains("Assembly Version: 1.0.0.0", output);
            Assert.Contains("Copyright       : Dorvelor LLC 2025", output);
            Assert.Contains("Company         : Dorvelor LLC", output);
        }

        [Fact]
        public void UseSwitchesTheDeviceAndBarePrintsIt()
        {
            using var standIn = new StandIn();
            string output = Console("use 127.0.0.2\nplay\nuse\n");
            Assert.Contains("sla>=> Using ->http://127.0.0.2/ipcontrol/v1/", output);
            Assert.Contains("[ERROR] OnPlay failed", output);
            Assert.Contains("sla>=> Using ->127.0.0.2", output);
            Assert.Equal("paused", standIn.PlayingState);
            Console("use 10.0.0.9\nuse 127.0.0.1\nplay\n");
            Assert.Equal("playing", standIn.PlayingState);
        }

        [Fact]
        public void SetNamespaceIsUsedByLaterRequests()
        {
            using var standIn = new StandIn();
            // "sns s" selects systems, and the rejected "devs" must leave systems selected, as
            // "ns" reports.
            string output = Console("sns s\nget\nset devs\nns\n");
            Assert.Contains("sla>=>Set RNS:-> systems <-selected", output);
            // StandIn's constructor clears its log, so the get must be the only request served,
            // and it must go under /systems.
            Assert.StartsWith("GET /ipcontrol/v1/systems/current/sources/current ", Assert.Single(standIn.Requests()));
            Assert.Contains("sla>=>invalid namesapce argument -> devs\nuse: setnamespace|sns", output);
            Assert.Contains("sla>=>RNS:-> systems <-selected", output);
        }

        [Fact]
        public void GetPrintsTheCurrentSource()
        {
            using var standIn = new StandIn();
            Assert.Contains($"{{\"source\":{{\"deviceId\":\"a1f0c3d2-0000-4000-8000-00000000d001\",\"sourceId\":\"{StandIn.Spotify}\"", Console("g\n"));
        }

        [Fact]
        public void ListShowsDeviceNamesFromTheMap()
        {
            using var standIn = new StandIn();
            // A one-shot source list writes device_names.json into WorkDir. The test renames only
            // the second device, so list shows "Kitchen" there while the first device still shows
            // its own id.
            _slacmdr.Run(null, "127.0.0.1", "groups", "-GetSourceList");
            var map = JObject.Parse(File.ReadAllText(_slacmdr.MapFile));
            map["DeviceIds"]![OnDevice2] = "Kitchen";
            File.WriteAllText(_slacmdr.MapFile, map.ToString());
            string output = Console("ls\n");
            Assert.Contains($"sla:>(1) :optical ->[{StandIn.Optical}]<- on  a1f0c3d2-0000-4000-8000-00000000d001", output);
            Assert.Contains($"sla:>(2) :airplay2 ->[{StandIn.AirPlay}]<- on  Kitchen", output);
        }

        [Fact]
        public void ConfigSourceHidesAndNamesSourcesForList()
        {
            using var standIn = new StandIn();
            // Index 1 is refused while no list has run yet. After list, hiding index 1 works, the
            // third source is renamed by its id, and index 9 and the id "nope" are both refused.
            string output = Console($"config source 1 visible false\nlist\nconfig source 1 visible false\nconfig source {StandIn.AirPlay} name kitchen radio\nconfig source 9 name x\nconfig source nope name x\nlist\n");
            Assert.Contains("sla>=> Invalid list index: 1. Please run 'list' first and use a valid index.", output);
            Assert.Contains("sla>=> Invalid list index: 9.", output);
            Assert.Contains("sla>=> SourceID 'nope' not found in configuration.", output);
            // Only the final list, printed after the "nope" error, is checked: the renamed source
            // keeps index 2, so hiding index 1 does not renumber the rest.
            string lastList = output.Substring(output.LastIndexOf("SourceID 'nope'"));
            Assert.Contains($"sla:>(0) :spotifyconnect ->[{StandIn.Spotify}]<-", lastList);
            Assert.DoesNotContain(StandIn.Optical, lastList);
            Assert.Contains($"sla:>(2) :kitchen radio ->[{StandIn.AirPlay}]<-", lastList);
            var map = JObject.Parse(File.ReadAllText(_slacmdr.MapFile));
            // Hiding persists as IsVisible false under Sources in the map file.
            Assert.False((bool)map["Sources"]![StandIn.Optical]!["IsVisible"]!);
        }

        [Fact]
        public void PlaySourceTakesAnIndexOrAnId()
        {
            using var standIn = new StandIn();
            // "ps 2" picks by list index, while "playsource" with an id picks by id; a bare "ps"
            // finds no match and must leave the source unchanged.
            Console("ps 2\n");
            Assert.Equal(StandIn.AirPlay, standIn.CurrentSource);
            Console($"playsource {StandIn.Optical}\n");
            Assert.Equal(StandIn.Optical, standIn.CurrentSource);
            Assert.Contains("sla:>no match found", Console("ps\n"));
            Assert.Equal(StandIn.Optical, standIn.CurrentSource);
        }

        [Fact]
        public void PlayAndPauseChangeThePlayingState()
        {
            using var standIn = new StandIn();
            Console("pl\n");
            Assert.Equal("playing", standIn.PlayingState);
            Console("pause\n");
            Assert.Equal("paused", standIn.PlayingState);
        }

        [Fact]
        public void VolumeStepsMoveTheVolume()
        {
            using var standIn = new StandIn();
            // StandIn starts at 30 and steps by 5, so + gives 35 and then - and voldown give 25.
            Console("+\n");
            Assert.Equal(35, standIn.Volume);
            Console("-\nvoldown\n");
            Assert.Equal(25, standIn.Volume);
        }

        [Fact]
        public void SetVolumeSendsOnlyANumber()
        {
            using var standIn = new StandIn();
            Console("vol 70\n");
            Assert.Equal(70, standIn.Volume);
            // Drains the request log, so the next check sees only what "setvolume abc" sent, which
            // must be nothing.
            standIn.Requests();
            Assert.Contains("Could not be parsed.", Console("setvolume abc\n"));
            Assert.Empty(standIn.Requests());
        }

        [Fact]
        public void DeviceMapListsTheRecordedDevices()
        {
            using var standIn = new StandIn();
            // Before any source list there is no map file, so the map is reported empty; after
            // one, each device id is mapped to itself.
            Assert.Contains("sla>=> No device map found or device map is empty.", Console("d\n"));
            _slacmdr.Run(null, "127.0.0.1", "groups", "-GetSourceList");
            Assert.Contains($"  DeviceId: {OnDevice2}  =>  Name: {OnDevice2}", Console("devicemap\n"));
        }

        [Fact]
        public void EditDeviceMapHandsTheFileToTheDefaultHandler()
        {
            using var standIn = new StandIn();
            _slacmdr.Run(null, "127.0.0.1", "groups", "-GetSourceList");
            string output = Console("de\n");
            // The output must name the map file and show its contents.
            Assert.Contains("xdg-open: device_names.json", output);
            Assert.Contains($"\"{OnDevice2}\": \"{OnDevice2}\"", output);
        }

        [Fact]
        public void ConfigShowsSettingsAndDebugAndVerboseTakeEffect()
        {
            using var standIn = new StandIn();
            // Splitting on "play:\n" gives four pieces: the text before the first play (with
            // verbose on), after that play (with debug off), after the second play (after reset)
            // and after the last play. They show that defaults mean verbose off and debug on.
            string[] plays = Console("cfg\nconfig verbose true\nplay\nconfig debug false\nplay\nconfig reset\nplay\n").Split("play:\n");
            Assert.Contains("Enable Verbose Logging : False", plays[0]);
            Assert.Contains("[HTTP][POST] Attempting play at: http://127.0.0.1/ipcontrol/v1/groups/current/sources/current/playback/play", plays[1]);
            Assert.Contains("[DEBUG] OnPlay called", plays[1]);
            Assert.Contains("[HTTP][POST] Attempting play", plays[2]);
            Assert.DoesNotContain("[DEBUG]", plays[2]);
            Assert.Contains("sla>=> Configuration reset to defaults", plays[2]);
            Assert.Contains("[DEBUG] OnPlay called", plays[3]);
            Assert.DoesNotContain("[HTTP][POST] Attempting", plays[3]);
        }

        [Fact]
        public void ColourSettingsAndClearTakeEffectInATerminal()
        {
            using var standIn = new StandIn();
            using var terminal = _slacmdr.Terminal("-Connect", "127.0.0.1");
            // Lines end in \r, as Enter does in a terminal.
            terminal.StandardInput.Write("get\rconfig returncolor green\rget\rconfig color false\rget\rcls\rexit\r");
            terminal.StandardInput.Flush();
            // Pieces holding now-playing debug lines are dropped. The rest must end with the
            // colour set for the next get: ESC[34m (blue) by default and ESC[32m (green) after
            // returncolor green, with no colour once color is false, and the last piece must hold
            // the cursor-home and clear-screen sequence from cls.
            string[] gets = terminal.StandardOutput.ReadToEnd().Split("{\"source\"").Where(s => !s.Contains("[DEBUG] Now playing")).ToArray();
            Assert.EndsWith("\u001b[34m", gets[0]);
            Assert.EndsWith("\u001b[32m", gets[1]);
            Assert.DoesNotContain("\u001b[3", gets[2]);
            Assert.Contains("\u001b[H\u001b[2J", gets[3]);
            // Turning colour off persists in slacmdr_config.json in WorkDir.
            Assert.Contains("\"EnableColorOutput\": false", File.ReadAllText(Path.Combine(_slacmdr.WorkDir, "slacmdr_config.json")));
        }

        [Fact]
        public void ExitQuitEnterAndEndOfInputShutDown()
        {
            // exit, quit, an empty line and plain end of input must each end the session before
            // the following "version" runs.
            foreach (var input in new[] { "exit\nversion\n", "quit\nversion\n", "\nversion\n", "" })
            {
                string output = Console(input);
                Assert.EndsWith("sla>=> Shutting Down\n", output);
                Assert.DoesNotContain("Version Information", output);
            }
        }
    }
}
