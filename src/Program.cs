/*
 * A command-line controller for a networked audio system that sends HTTP requests to an
 * "ipcontrol/v1" REST interface on a given IP address. Main reads the arguments and either calls
 * one of the On* methods directly, or hands off to AsyncConsoleWork for discovery, the interactive
 * CLI or DevialetIpControl.RunCommand. Each On* method builds its own RestClient against the same
 * base URL. It puts the namespace argument ("groups", "systems" or "devices") in front of a
 * "current/sources/..." path, sends the request and writes the outcome through ConsoleHelper.
 * OnGetSourceList and OnGetSourceListRaw also refresh a local device-name map through
 * ConfigManager, which OnGetSourceList then uses to label each source. OnPlaySource can resolve a
 * short numeric list index into a source ID by fetching the same source list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using DalSoft.RestClient;
using Makaretu.Dns;
using Newtonsoft.Json;

namespace slacmdr
{
    class Program
    {
        /// <summary>
        /// Checks the branches in order, and the first match wins. So "-discover" and "-connect"
        /// are matched on args[0] at any argument count, before the three- and four-argument
        /// positional forms, where args[0] is the IP and args[1] is the namespace.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {

            // With no arguments, prints usage and blocks on a key press before returning -1. This
            // is the only path that waits for input before exiting.
            if (args.Length < 1)
            {
                ConsoleHelper.WriteLine("Usage");
                ConsoleHelper.WriteLine("slaCmdr.exe -Connect \'SystemIP\' for CLI");
                ConsoleHelper.WriteLine("slaCmdr.exe -Discover query network for mDNS hosts");
                ConsoleHelper.WriteLine("slaCmdr.exe \'SystemIP\' \'RootNameSpace\' \'-Operation\'");
                ConsoleHelper.WriteLine("slaCmdr.exe -TestEndpoints \'SystemIP\' (tests various API endpoints)");
                ConsoleHelper.WriteLine("");
                ConsoleHelper.WriteLine("\'SystemIP\' IPaddress of Devialet Phantom control point.");
                ConsoleHelper.WriteLine("\'RNS\' RootNameSpace: one of (\'devices\' | \'systems\' | \'groups\').");
                ConsoleHelper.WriteLine("\'Operation\' one of (-GetNowPlaying | -GetSourceList | -PlaySource sourceID |");
                ConsoleHelper.WriteLine("             -Play | -Pause | -VolUp | -VolDown | -Pause)");
                ConsoleHelper.WriteLine("");
                ConsoleHelper.WriteLine("Command Examples ---------------------------------------------------------------");
                ConsoleHelper.WriteLine("slacmdr.exe 192.168.0.15 groups -Play");
                ConsoleHelper.WriteLine("slacmdr.exe 192.168.0.15 systems -PlaySource 30b18894-f4d7-4da7-b523-6e57f1021e7b");
                ConsoleHelper.WriteLine("slacmdr.exe -Connect 192.168.0.15");
                ConsoleHelper.WriteLine("slacmdr.exe -TestEndpoints 192.168.0.31");
                ConsoleHelper.WriteLine("Press any key to exit");
                Console.ReadKey();

                return -1;
            } 
            else if ((args.Length == 2) && (args[0].ToLower() == "-testendpoints"))
            {
                // Exactly two arguments are needed. Any other count with "-testendpoints" falls
                // through to the remaining branches and ends at 73.
                await Program.TestApiEndpoints(args[1]);
                return 0;
            }
            else if ((args.Length == 4) && (args[0].ToLower() == "-command"))
            {
                // The four-argument "-command" form passes IP, namespace and operation through
                // AsyncConsoleWork to DevialetIpControl.RunCommand.
                string ip = args[1];
                string ns = args[2];
                string command = args[3]; 
                await AsyncConsoleWork("-runacomand", ip, ns, command);
                return 0;
            }
            else if ( args[0].ToLower() == "-discover")
            {
                // Matches on args[0] alone, so any extra arguments after "-discover" are ignored.
                ConsoleHelper.WriteLineDebug("Discover Started");
                await AsyncConsoleWork("-discover","","","");
                return 0;
            }
            else if ( args[0].ToLower() == "-connect" )
            {
                // Only the two-argument form starts the CLI. "-connect" with any other count
                // returns 0 without doing anything.
                if (args.Length == 2)
                {
                    await AsyncConsoleWork("-connect", args[1], "", "");
                }
                return 0;
            }
            else if ( (args.Length == 3)  && (args[2].ToLower() == "-play") )
            {
                // Positional form: for example "IP groups -Play" gives args[0] as the IP and
                // args[1] as the namespace.
                ConsoleHelper.WriteLine("play:");
                await Program.OnPlay(args[0], args[1]);
                return 0;
            }     
            else if ((args.Length == 1) && (args[0].ToLower() == "-command"))
            {       
                // Reached only with the single argument "-command". ElementAtOrDefault returns
                // null past the end of the array, so all three values become empty strings.
                string ip = args.ElementAtOrDefault(1) ?? "";
                string ns = args.ElementAtOrDefault(2) ?? "";
                string command = args.ElementAtOrDefault(3) ?? "";
                await AsyncConsoleWork("-runacomand", ip, ns, command);
                return 0;
            }            
            else if ( (args.Length == 3) && (args[2].ToLower() == "-pause") )
            {
                ConsoleHelper.WriteLine("pause:");
                await Program.OnPause(args[0], args[1]);
                return 0;
            }    
            else if ( (args.Length == 3)  && (args[2].ToLower() == "-volup") )
            {
                ConsoleHelper.WriteLine("volup:");
                await Program.OnVolUp(args[0], args[1]);
                return 0;
            }   
            else if ( (args.Length == 3)  && (args[2].ToLower() == "-voldown")  )
            {
                ConsoleHelper.WriteLine("voldown:");
                await Program.OnVolDown(args[0], args[1]);
                return 0;
            }    
            else if ((args.Length == 3) && (args[2].ToLower() == "-getnowplaying"))
            {
                // Display now-playing
                ConsoleHelper.WriteLineReturn(await Program.OnGetNowPlaying(args[0], args[1]));
                return 0;
            }  
            else if ( (args.Length == 3) && (args[2].ToLower() == "-getsourcelist") )
            {         
                // Prints the numbered source list. The indexes it shows are the ones the
                // "-playsource" form accepts in place of a full source ID.
                await Program.OnGetSourceList(args[0], args[1]);
                return 0;
            } 
            else if ( (args.Length == 4) && (args[2].ToLower() == "-playsource") )
            {
                // The source identifier is in args[3]. args[2] holds the "-playsource" flag
                // itself.
                await Program.OnPlaySource(args[0], args[1], args[3]);
                return 0;
            } 
            else
            {
                // 73 is returned for any argument combination that no branch above matches.
                return 73;
            }
        }        

        /// <summary>
        /// Probes a fixed set of endpoints and reports each one with a success or error line. Each
        /// request has its own try/catch, so one failing endpoint does not stop the remaining
        /// probes.
        /// </summary>
        public static async Task TestApiEndpoints(string IP)
        {
            ConsoleHelper.WriteLine($"[TEST] Testing API endpoints for {IP}");
            
            try
            {
                // Every relative resource path below is resolved against this base address on port
                // 80.
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                
                ConsoleHelper.WriteLine("\n=== Testing Basic Connectivity ===");
                
                // Test basic connectivity
                try
                {
                    var devicesResponse = await client.Resource("devices").Get();
                    var devicesJson = (string)devicesResponse;
                    ConsoleHelper.WriteLineSuccess($"✅ /devices: {devicesJson.Length} chars");
                }
                catch (Exception e)
                {
                    ConsoleHelper.WriteLineError($"❌ /devices: {e.Message}");
                }
                
                // The two source endpoints are tried for each of the three namespaces, giving six
                // GET probes in this loop.
                string[] namespaces = { "groups", "systems", "devices" };
                foreach (var ns in namespaces)
                {
                    ConsoleHelper.WriteLine($"\n=== Testing {ns.ToUpper()} namespace ===");
                    
                    // Test source list
                    try
                    {
                        var sourcesResponse = await client.Resource($"{ns}/current/sources/current").Get();
                        var sourcesJson = (string)sourcesResponse;
                        ConsoleHelper.WriteLineSuccess($"✅ /{ns}/current/sources/current: {sourcesJson.Length} chars");
                    }
                    catch (Exception e)
                    {
                        ConsoleHelper.WriteLineError($"❌ /{ns}/current/sources/current: {e.Message}");
                    }
                    
                    // Test sources array
                    try
                    {
                        var sourcesResponse = await client.Resource($"{ns}/current/sources").Get();
                        var sourcesJson = (string)sourcesResponse;
                        ConsoleHelper.WriteLineSuccess($"✅ /{ns}/current/sources: {sourcesJson.Length} chars");
                        
                        // Try to parse as object
                        dynamic parsed = JsonConvert.DeserializeObject<dynamic>(sourcesJson);
                        // Only the count of the "sources" member is reported. A response without
                        // that member still counts as a success on the line above.
                        if (parsed != null && parsed.sources != null)
                        {
                            ConsoleHelper.WriteLine($"   📊 Found {parsed.sources.Count} sources");
                        }
                    }
                    catch (Exception e)
                    {
                        ConsoleHelper.WriteLineError($"❌ /{ns}/current/sources: {e.Message}");
                    }
                }
                
                ConsoleHelper.WriteLine("\n=== Testing Playback Endpoints ===");
                
                // Test different playback endpoint variations
                string[] playbackEndpoints = {
                    "groups/current/sources/current/playback/play",
                    "groups/current/sources/current/playback/pause",
                    "groups/current/sources/current/play",
                     "groups/current/sources/current/pause"
                };
                
                // These are real POSTs, so a successful probe sends play or pause commands to the
                // device.
                foreach (var endpoint in playbackEndpoints)
                {
                    try
                    {
                        ConsoleHelper.WriteLineDebug($"[TEST] Testing POST to /{endpoint}");
                        await client.Resource(endpoint).Post();
                        ConsoleHelper.WriteLineSuccess($"✅ /{endpoint}: POST successful");
                    }
                    catch (Exception e)
                    {
                        ConsoleHelper.WriteLineError($"❌ /{endpoint}: {e.Message}");
                    }
                }
                
                ConsoleHelper.WriteLine("\n=== Test Complete ===");
            }
            catch (Exception e)
            {
                // Reached only if something outside the per-endpoint try blocks throws.
                ConsoleHelper.WriteLineError($"[ERROR] Test failed: {e.Message}");
            }
        }

        /// <summary>
        /// OnPause, OnVolUp and OnVolDown follow the same pattern as this method: POST a command to
        /// a namespace-relative path, then GET the resulting state and log it as debug output.
        /// </summary>
        public static async Task OnPlay(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnPlay called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                // For RNS "groups" this becomes "groups/current/sources/current/playback/play"
                // under the base URI.
                string playEndpoint = $"{RNS}/current/sources/current/playback/play";
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Attempting play at: {client.BaseUri}{playEndpoint}");
                await client.Resource(playEndpoint).Post();
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Play command sent successfully");
                // The follow-up GET runs only if the POST did not throw. It logs the source state
                // after the command is sent.
                var newState = await client.Resource($"{RNS}/current/sources/current").Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Current state after play: {newState}");
            }
            catch (Exception e)
            {
                // Failures are logged rather than rethrown, so the returned task completes
                // normally and Main still returns 0.
                ConsoleHelper.WriteLineError($"[ERROR] OnPlay failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        public static async Task OnPause(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnPause called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string pauseEndpoint = $"{RNS}/current/sources/current/playback/pause";
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Attempting pause at: {client.BaseUri}{pauseEndpoint}");
                await client.Resource(pauseEndpoint).Post();
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Pause command sent successfully");
                var newState = await client.Resource($"{RNS}/current/sources/current").Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Current state after pause: {newState}");
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnPause failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        /// <summary>
        /// Volume changes here are relative steps. The size of the step is set by the device, and
        /// the new level is read back from the "soundControl/volume" resource.
        /// </summary>
        public static async Task OnVolUp(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnVolUp called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string volUpEndpoint = $"{RNS}/current/sources/current/soundControl/volumeUp";
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Attempting volume up at: {client.BaseUri}{volUpEndpoint}");
                await client.Resource(volUpEndpoint).Post();
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Volume up command sent successfully");
                var newVolume = await client.Resource($"{RNS}/current/sources/current/soundControl/volume").Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Volume after increase: {newVolume}");
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnVolUp failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        public static async Task OnVolDown(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnVolDown called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string volDownEndpoint = $"{RNS}/current/sources/current/soundControl/volumeDown";
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Attempting volume down at: {client.BaseUri}{volDownEndpoint}");
                await client.Resource(volDownEndpoint).Post();
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Volume down command sent successfully");
                var newVolume = await client.Resource($"{RNS}/current/sources/current/soundControl/volume").Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Volume after decrease: {newVolume}");
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnVolDown failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        /// <summary>
        /// Unlike the step methods, this sends an absolute level as a JSON body built from a
        /// DevialetIpControl.Volume object.
        /// </summary>
        public static async Task OnSetVolume(string IP, string RNS, int Volume)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnSetVolume called - IP: {IP}, RNS: {RNS}, Volume: {Volume}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string setVolEndpoint = $"{RNS}/current/sources/current/soundControl/volume";
                DevialetIpControl.Volume vol = new DevialetIpControl.Volume { CurrentVolume = Volume };
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Setting volume to {Volume} at: {client.BaseUri}{setVolEndpoint}");
                ConsoleHelper.WriteLineDebug($"[DEBUG] Volume payload: {JsonConvert.SerializeObject(vol)}");
                // The read-back GET uses the same path as the POST, so the logged value is the
                // level the device reports after the change.
                await client.Resource(setVolEndpoint).Post<DevialetIpControl.Volume>(vol);
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Set volume command sent successfully");
                var newVolume = await client.Resource(setVolEndpoint).Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Volume after setting: {newVolume}");
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnSetVolume failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        /// <summary>
        /// Returns the last numberCharacters characters of original. For example, "abcdef" with 3
        /// gives the start index 3 and the result "def". If original is shorter than
        /// numberCharacters, the start index goes negative and Substring throws.
        /// </summary>
        public static string Rstr(string original, int numberCharacters)
        {
            return original.Substring(original.Length - numberCharacters, numberCharacters);
        }



        /// <summary>
        /// Starts playback of one source. Source may be a source ID or a list index of at most two
        /// characters, which is first turned into an ID by position in the current source list.
        /// </summary>
        public static async Task OnPlaySource(string IP, string RNS, string Source)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnPlaySource called - IP: {IP}, RNS: {RNS}, Source: {Source}");
            // A value such as "3" is treated as an index. Anything longer, such as a GUID-style
            // ID, skips the lookup and is used in the URL as it is.
            if (Source.Length <=2 ) {
                ConsoleHelper.WriteLineDebug($"trying->> set source by source index");
                try {
                    var raw = await Program.OnGetSourceListRaw(IP, RNS);
                    ConsoleHelper.WriteLineDebug($"[DEBUG] Raw sources JSON: {raw}");
                    // If deserialization yields null, an empty list is used instead, so the loop
                    // runs zero times and the method ends at "no match found".
                    var parsed = JsonConvert.DeserializeObject<DevialetIpControl.Sources>(raw) ?? new DevialetIpControl.Sources(new List<DevialetIpControl.Source>());
                    int i = 0;
                    bool matched = false;
                    var map = ConfigManager.LoadDeviceNameMap();
                    foreach (var s in parsed?.GetSources() ?? Enumerable.Empty<DevialetIpControl.Source>())
                    {
                       // The counter is compared as text. "3" matches the fourth source, while
                       // "03" never matches, because 3.ToString() is "3".
                       if (i.ToString() == Source) 
                       {
                           // A source at the right position but with a null ID ends the search
                           // with matched still false, which leads to the "no match found" return.
                           if (s.SourceId == null)  break;
                           Source = s.SourceId;
                           matched = true;
                           break;
                       }
                       i++;
                    }               
                    if (matched) {
                        // The loop breaks before incrementing, so i still holds the matched index.
                        // For example, "2" prints "(2)" together with the third source's ID.
                        ConsoleHelper.WriteLine($"sla:>using playindex ({i}) as source: {Source}");
                    }
                    else { 
                        ConsoleHelper.WriteLine($"sla:>no match found");
                        return;
                    }
                }
                catch (Exception e) {
                    // Only the last 33 characters of the exception text are printed, taken by Rstr
                    // from the end of e.ToString().
                    ConsoleHelper.WriteLineError($"sla>=>Failed trying to find a match ->{Program.Rstr(e.ToString(),33)}");
                    return;
                }
            }
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                // The resolved or given ID replaces "current" in the path, for example
                // "groups/current/sources/{id}/playback/play".
                string playSourceEndpoint = $"{RNS}/current/sources/{Source}/playback/play";
                ConsoleHelper.WriteLineHttp($"[HTTP][POST] Playing source at: {client.BaseUri}{playSourceEndpoint}");
                await client.Resource(playSourceEndpoint).Post();
                ConsoleHelper.WriteLineSuccess($"[HTTP][POST] Play source command sent successfully");
                var newState = await client.Resource($"{RNS}/current/sources/current").Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Current state after play source: {newState}");
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnPlaySource failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        /// <summary>
        /// Returns the raw response body. On failure it returns the exception message instead, and
        /// Main prints that string the same way as a real response.
        /// </summary>
        public static async Task<string> OnGetNowPlaying(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnGetNowPlaying called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string nowPlayingEndpoint = $"{RNS}/current/sources/current";
                ConsoleHelper.WriteLineHttp($"[HTTP][GET] Getting now playing from: {client.BaseUri}{nowPlayingEndpoint}");
                string nowPlaying = await client.Resource(nowPlayingEndpoint).Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Now playing response: {nowPlaying}");
                return nowPlaying;
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnGetNowPlaying failed: {e.Message}");
                return e.Message;
            }
        }

        /// <summary>
        /// Fetches the source list, records device names from it, then prints one numbered line per
        /// source. Parse problems and empty lists produce an error line instead of an exception.
        /// </summary>
        public static async Task OnGetSourceList(string IP, string RNS)
        {
            ConsoleHelper.WriteLineDebug($"[DEBUG] OnGetSourceList called - IP: {IP}, RNS: {RNS}");
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string sourceListEndpoint = $"{RNS}/current/sources";
                ConsoleHelper.WriteLineHttp($"[HTTP][GET] Getting sources from: {client.BaseUri}{sourceListEndpoint}");
                string rawResponse = await client.Resource(sourceListEndpoint).Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Raw sources response: {rawResponse}");

                // Update local device-name map from sources DeviceIds
                ConfigManager.UpdateDeviceNameMapFromSources(rawResponse);
                
                // Parse the JSON response properly
                try
                {
                    // Parsing first as dynamic lets the code check for a "sources" member before
                    // committing to a typed model.
                    dynamic json = JsonConvert.DeserializeObject<dynamic>(rawResponse);
                    if (json != null && json.sources != null)
                    {
                        // The "sources" array is serialized back to a string and deserialized
                        // again as a typed list of DevialetIpControl.Source.
                        List<DevialetIpControl.Source> parsed = JsonConvert.DeserializeObject<List<DevialetIpControl.Source>>((string)JsonConvert.SerializeObject(json.sources));
                        if (parsed != null && parsed.Count > 0)
                        {
                            var map = ConfigManager.LoadDeviceNameMap();
                            int c = 0;
                            foreach (var source in parsed)
                            {
                                string deviceId = source.DeviceId ?? string.Empty;
                                // Uses the mapped name when the DeviceId is in the map. Otherwise
                                // it shows the raw DeviceId, which is the empty string when the
                                // source has none.
                                string friendly = (!string.IsNullOrEmpty(deviceId) && map.DeviceIds.TryGetValue(deviceId, out var nm)) ? nm : (deviceId ?? "(unknown)");
                                string sourceType = source.Type ?? "(unknown)";
                                // c counts sources in response order, which is the same order
                                // OnPlaySource walks. So "(0)" here is index "0" there, and each
                                // line has the form "(c) :type ->[id]<- on name".
                                ConsoleHelper.WriteLineReturn($"sla:>({c}) :{sourceType} ->[{source.SourceId}]<- on  {friendly}");
                                c++;
                            }
                            ConsoleHelper.WriteLine("sla:> Use (listID) or [SourceID] with PlaySource");
                            return;
                        }
                    }

                    // Reached when the response has no "sources" member, or when that array
                    // deserializes to null or to an empty list.
                    ConsoleHelper.WriteLineError("[ERROR] No sources found in response or sources array is empty");
                }
                catch (Exception jsonEx)
                {
                    ConsoleHelper.WriteLineError($"[ERROR] Failed to parse sources response: {jsonEx.Message}");
                    return;
                }
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnGetSourceList failed: {e.Message}");
                ConsoleHelper.WriteLineDebug($"[ERROR] Exception details: {e}");
            }
        }

        /// <summary>
        /// Variant of OnGetSourceList used by OnPlaySource. It returns the unparsed body and also
        /// refreshes the device-name map as a side effect.
        /// </summary>
        public static async Task<string> OnGetSourceListRaw(string IP, string RNS)
        {
            try
            {
                var client = new RestClient($"http://{IP}:80/ipcontrol/v1/");
                string sourceListEndpoint = $"{RNS}/current/sources";
                ConsoleHelper.WriteLineHttp($"[HTTP][GET] Getting raw sources from: {client.BaseUri}{sourceListEndpoint}");
                string rawResponse = await client.Resource(sourceListEndpoint).Get();
                ConsoleHelper.WriteLineDebug($"[DEBUG] Raw sources JSON length: {rawResponse?.Length ?? 0}");
                ConfigManager.UpdateDeviceNameMapFromSources(rawResponse);
                return rawResponse;
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLineError($"[ERROR] OnGetSourceListRaw failed: {e.Message}");
                // Returns the exception message instead of throwing, so the caller gets non-JSON
                // text. In OnPlaySource that text goes to the deserializer inside its try block.
                return e.Message;
            }
        }

        /// <summary>
        /// Maps an internal mode string to the discovery, command or CLI entry point. A type string
        /// matching no case returns without doing anything.
        /// </summary>
        static async Task AsyncConsoleWork(string type, string IP = "", string RNS = "", string Operation = "")
        {
            switch (type)
            {
                case "-discover":
                    await Discovery.DoDiscovery();
                break;
                case "-runacomand":
                    await DevialetIpControl.RunCommand(IP, RNS, Operation);
                break;
                case "-connect":
                    // CLIMain is called synchronously, so this task completes only after CLIMain
                    // returns.
                    CLI.CLIMain(IP);
                break;
            }
        }


    }
}
