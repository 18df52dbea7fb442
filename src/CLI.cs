/*
 * Reads commands from the console in a loop, picks an action by the first word of each line, and
 * turns it into a call on Program using the current speaker address and namespace, or into local
 * work on the two JSON settings files through ConfigManager. The list command fetches raw source
 * JSON, prints it with the names and visibility from the device map, and caches the fetched list
 * so that "config source" can name a source by its printed number. Configuration changes are saved
 * and then pushed to ConsoleHelper with RefreshConfig, so colored and debug output follow them at
 * once. Each async Program call is waited on before the next prompt appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DalSoft.RestClient;
using static slacmdr.DevialetIpControl;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace slacmdr
{
    /// <summary>
    /// All members are static. The source cache below is the only state that lasts between commands
    /// other than the address and namespace held inside CLIMain, and it is what links the list
    /// command to the config source command.
    /// </summary>
    public class CLI
    {
        /// <summary>
        /// Sources from the latest list, in the order they were numbered, including hidden entries
        /// and entries without an ID, so printed number N is position N here. It is null until a
        /// list succeeds, and it is set back to null when the parsed response or its source list is
        /// null. An exception during list leaves the previous value in place.
        /// </summary>
        private static List<Source>? _lastFetchedSources;
        /// <summary>
        /// Runs the prompt loop until "exit", "quit", Enter or end of input. IpAddress and the
        /// namespace ns are session state, and each command passes them to Program.
        /// </summary>
        public static void CLIMain(string IpAddress)
        {
            bool running = true;
            // ns starts as "groups". Only the set-namespace command changes it, and it is passed
            // with every Program call, so changing it redirects all later playback and volume
            // commands.
            string input, ns = "groups";
            while (running)
            {

                input = GetInput();
                // GetInput never returns null; Enter and end of input come back as an empty
                // string, which quits as "exit" does.
                if (input == "" || input == "exit" || input == "quit")
                {
                    running = false;
                    Console.WriteLine("sla>=> Shutting Down");
                    return;
                }

                // Every case label is lower case because GetInput lower-cases the whole line. The
                // first space-separated word chooses the case, and each case splits the line again
                // to read its own arguments.
                switch (input.Split(" ")[0])
                {
                    case "alias": case "a": // CLI command aliases
                        CLIHelp();
                        break;
                    case "help": case "?": case "h": // cmdr help
                        PrintHelp();
                        break;
                    case "version": case "ver": case "v": // show version information
                        ShowVersion();
                        break;
                    // Only the DeviceIds part of the map is printed. A missing file gives an empty
                    // map from ConfigManager, so the user sees the "empty" message rather than an
                    // error. A malformed file throws, and the catch prints its message.
                    case "devicemap": case "d": // show device name map
                        try
                        {
                            var deviceNameMap = ConfigManager.LoadDeviceNameMap();
                            if (deviceNameMap == null || deviceNameMap.DeviceIds == null || deviceNameMap.DeviceIds.Count == 0)
                            {
                                Console.WriteLine("sla>=> No device map found or device map is empty.");
                            }
                            else
                            {
                                Console.WriteLine("sla>=> Device Map: (from \"device_names.json\")");
                                foreach (var pair in deviceNameMap.DeviceIds)
                                {
                                    Console.WriteLine("  DeviceId: " + pair.Key + "  =>  Name: " + pair.Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("sla>=> Failed to load device map: " + ex.Message);
                        }
                        break;
                    // The file is opened only when the map already holds device IDs; otherwise the
                    // message is printed and the break leaves the switch, so an absent file is
                    // never passed to the shell.
                    case "de": // edit device name map
                        try
                        {
                            DeviceNameMap deviceNameMap = ConfigManager.LoadDeviceNameMap();

                            if (deviceNameMap == null || deviceNameMap.DeviceIds == null || deviceNameMap.DeviceIds.Count == 0)
                            {
                                Console.WriteLine("sla>=> No device map found or device map is empty.");
                                break;
                            }

                            // UseShellExecute hands the file name to the operating system, which
                            // opens it with whatever program is associated with .json files. The
                            // relative name resolves against the current directory, the same place
                            // ConfigManager reads from. The editor is not waited on, and
                            // ConfigManager rereads the file on every load, so saved edits show up
                            // on the next command that loads the map.
                            ProcessStartInfo process = new ProcessStartInfo();
                            process.FileName = "device_names.json";
                            process.UseShellExecute = true;
                            Process.Start(process);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("sla>=> Failed to open device map: " + ex.Message);
                        }
                        break;
                    case "use": case "u": // Use systemIP, switch to another system
                        try
                        {
                            // With no second word, use only reports the current address and leaves
                            // it unchanged.
                            if (input.Split(' ').Length < 2 || string.IsNullOrWhiteSpace(input.Split(' ')[1]))
                            {
                                Console.WriteLine("sla>=> Using ->" + IpAddress);
                                break;
                            }
                        }
                        catch
                        {
                            Console.WriteLine("sla>=> Using ->" + IpAddress);
                            break;
                        }
                        // From here on the new address replaces the parameter for the rest of the
                        // session, and every later command sends it to Program. For example, "use
                        // <host>" makes get, play and vol all go to that host. The value is taken
                        // as typed, apart from lower-casing.
                        IpAddress = input.Split(' ')[1];
                        try
                        {
                            // The client is built only to print the base URI formed from the
                            // address, port 80 and the ipcontrol/v1 path, and it is then
                            // discarded. If construction throws, the full exception is printed,
                            // but IpAddress has already been changed above.
                            DalSoft.RestClient.RestClient IpControlClient = new DalSoft.RestClient.RestClient("http://" + IpAddress + ":80/ipcontrol/v1/");
                            Console.WriteLine("sla>=> Using ->" + IpControlClient.BaseUri.ToString());
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                        }
                        break;
                    case "sns": case "set": case "ns": case "setnamespace": // set RNS
                        // The second word picks the namespace. The plural, singular and one-letter
                        // forms each map to one of three values, so "sns d" selects "devices". An
                        // unknown word prints usage and leaves ns unchanged. With no second word,
                        // the current namespace is shown.
                        string?[] input_set_arrays = input.Split(' ');
                        if (input_set_arrays.Length > 1)
                        {
                            if (input_set_arrays[1] == "groups" || input_set_arrays[1] == "group" || input_set_arrays[1] == "g")
                            {
                                ns = "groups";
                                Console.WriteLine("sla>=>Set RNS:-> " + ns + " <-selected");
                            }
                            else if (input_set_arrays[1] == "systems" || input_set_arrays[1] == "system" || input_set_arrays[1] == "s")
                            {
                                ns = "systems";
                                Console.WriteLine("sla>=>Set RNS:-> " + ns + " <-selected");
                            }
                            else if (input_set_arrays[1] == "devices" || input_set_arrays[1] == "device" || input_set_arrays[1] == "d")
                            {
                                ns = "devices";
                                Console.WriteLine("sla>=>Set RNS:-> " + ns + " <-selected");
                            }
                            else
                            {
                                Console.WriteLine("sla>=>invalid namesapce argument -> " + input_set_arrays[1]);
                                Console.WriteLine("use: setnamespace|sns [Groups|Group|G] or [Systems|System|S] or [Devices|Device|D]");
                            }
                        }
                        else
                        {
                            Console.WriteLine("sla>=>RNS:-> " + ns + " <-selected");
                        }
                        break;
                    case "get": case "getnowplaying": case "g": // Now Playing
                        // Blocks until the async call finishes, then prints the text it returns in
                        // the configured return color.
                        ConsoleHelper.WriteLineReturn(Program.OnGetNowPlaying(IpAddress, ns).GetAwaiter().GetResult());
                        break;
                    case "list":
                    case "getlist":
                    case "ls":
                    case "li":
                    case "getsourcelist":
                    case "l":
                        try
                        {
                            // The response comes back as a raw JSON string and is deserialized
                            // here into the Sources model. Network errors, parse errors and map
                            // load errors all land in the catch below.
                            var strl = Program.OnGetSourceListRaw(IpAddress, ns).GetAwaiter().GetResult();

                            // Deserialize into the model
                            var srcobj = JsonConvert.DeserializeObject<DevialetIpControl.Sources>(strl);
                            if (srcobj == null)
                            {
                                Console.WriteLine("sla>=>Failed to parse sources (null result)");
                                _lastFetchedSources = null;
                                break;
                            }

                            // The device map supplies two optional lookups. DeviceIds renames
                            // devices, and Sources holds visibility and a friendly name for each
                            // source. With no file, both are empty and every source prints with
                            // its raw values.
                            var deviceMap = ConfigManager.LoadDeviceNameMap();
                            var deviceMap_ids = deviceMap?.DeviceIds;
                            var deviceMap_sources = deviceMap?.Sources;

                            // The cache is updated before the null check, so a response with no
                            // source list also clears the numbers that config source can use.
                            var listOfSources = srcobj.GetSources();
                            _lastFetchedSources = listOfSources;
                            if (listOfSources == null)
                            {
                                Console.WriteLine("sla>=>No sources found.");
                                break;
                            }

                            int count = 0;
                            foreach (var source in listOfSources)
                            {
                                if (source.SourceId != null)
                                {
                                    // A source is printed unless the map has an entry for its ID
                                    // with IsVisible set to false. Sources without an ID are never
                                    // printed, but they still use up a number.
                                    if (deviceMap_sources == null || !deviceMap_sources.TryGetValue(source.SourceId, out var config) || config.IsVisible)
                                    {
                                        var deviceIdRaw = source.DeviceId ?? "(unknown)";
                                        var displayName = deviceIdRaw;

                                        // The mapped name is used only when it is not blank;
                                        // otherwise the raw device ID is shown, or "(unknown)"
                                        // when the source has none.
                                        if (deviceMap_ids != null && deviceMap_ids.TryGetValue(deviceIdRaw, out string? mapped) && !string.IsNullOrWhiteSpace(mapped))
                                        {
                                            displayName = mapped;
                                        }

                                        // A friendly name set with "config source" shows in place of the type.
                                        var friendlyName = deviceMap_sources?.GetValueOrDefault(source.SourceId)?.FriendlyName;
                                        var srcType = !string.IsNullOrWhiteSpace(friendlyName) ? friendlyName : source.Type ?? "(unknown)";
                                        var srcId = source.SourceId ?? "(unknown)";

                                        ConsoleHelper.WriteLineReturn($"sla:>({count}) :{srcType} ->[{srcId}]<- on  {displayName}");
                                    }
                                }
                                // The count goes up for every entry, shown or not, so printed
                                // numbers stay equal to positions in _lastFetchedSources. For
                                // example, if entry 0 is hidden and entry 1 is visible, the only
                                // line printed shows "(1)", and "config source 1 ..." resolves to
                                // that same entry.
                                count++;
                            }

                            Console.WriteLine("sla:> Use (listID) or [SourceID] with PlaySource");
                        }
                        catch (Exception ex)
                        {
                            // Only the last 33 characters of the exception text are printed.
                            Console.WriteLine("sla>=>Failed to get sources ->" + Rstr(ex.ToString(), 33));
                        }
                        break;
                    case "pla": case "ps": case "playsource": // PlaySource <sourceId>
                        // A missing argument is passed to Program as an empty string.
                        var id = input.Split(" ").ElementAtOrDefault(1) ?? "";
                        Program.OnPlaySource(IpAddress, ns, id).GetAwaiter().GetResult();
                        break;
                    case "play": case "pl": // Play selected Source
                        Console.WriteLine("play:");
                        Program.OnPlay(IpAddress, ns).GetAwaiter().GetResult();
                        break;
                    case "pause": case "pa": // Pause Selected Source
                        Console.WriteLine("pause:");
                        Program.OnPause(IpAddress, ns).GetAwaiter().GetResult();
                        break;
                    case "volup": case "vup": case "vu": case "v+": case "+": // Do a volup
                        Console.WriteLine("volup:");
                        Program.OnVolUp(IpAddress, ns).GetAwaiter().GetResult();
                        break;
                    case "vdown": case "voldown": case "vd": case "v-": case "-": // Do a voldown
                        Console.WriteLine("voldown:");
                        Program.OnVolDown(IpAddress, ns).GetAwaiter().GetResult();
                        break;
                    case "vol": case "setvolume": // setting volume
                        string?[] input_vol_arrays = input.Split(' ');
                        // Only an integer second word is sent; no range is checked here. "vol"
                        // with no argument does nothing at all, and "vol x" prints the parse
                        // message.
                        if (input_vol_arrays.Length > 1)
                        {
                            int n;
                            if (int.TryParse(input_vol_arrays[1], out n))
                            {
                                Console.WriteLine(n);
                                Console.WriteLine("volume: " + n.ToString());
                                Program.OnSetVolume(IpAddress, ns, n).GetAwaiter().GetResult();
                            }
                            else
                            {
                                Console.WriteLine("Could not be parsed.");
                            }
                        }
                        break;
                    case "cls": // Clears the screen
                        Console.Clear();
                        break;
                    case "cfg": case "config": // Show or modify configuration
                        // With arguments, the whole split line goes to HandleConfigCommand,
                        // "config" included, so the setting name is args[1]. Without arguments,
                        // the current settings and usage are shown.
                        if (input.Split(" ").Length > 1)
                        {
                            HandleConfigCommand(input.Split(" "));
                        }
                        else
                        {
                            ShowCurrentConfig();
                        }
                        break;
                    // Any other first word prints both help lists.
                    default:
                        Console.WriteLine("sla>->Unrecognized Command");
                        PrintHelp();
                        CLIHelp();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the last numberCharacters characters. For example, Rstr("abcdef", 3) gives
        /// "def". The count must not be larger than the length of the string.
        /// </summary>
        public static string Rstr(string original, int numberCharacters)
        {
            return original.Substring(original.Length - numberCharacters);
        }

        /// <summary>
        /// Each line falls back in turn from the assembly attribute to the executable's file
        /// version resource and then to fixed text, so every line prints something even when
        /// metadata is absent. The build date is the executable's last write time when that file
        /// exists; otherwise it comes from GetAssemblyBuildDate, and the line is left out when that
        /// returns null. Any error stops the output with a one-line message.
        /// </summary>
        private static void ShowVersion()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                Version? version = assembly.GetName().Version;

                // Get more robust path to executable
                string? assemblyPath = null;

                // Method 1: Try environment process path first (most reliable for single-file apps)
                if (!string.IsNullOrEmpty(Environment.ProcessPath))
                {
                    assemblyPath = Environment.ProcessPath;
                }
                // Method 2: Fallback to command line args
                else if (Environment.GetCommandLineArgs().Length > 0)
                {
                    assemblyPath = Environment.GetCommandLineArgs()[0];
                }
                // Method 3: Try assembly location as final fallback
                else if (!string.IsNullOrEmpty(assembly.Location))
                {
                    assemblyPath = assembly.Location;
                }

                FileVersionInfo? fileVersionInfo = null;

                // FileVersionInfo needs a file that exists on disk. If reading it fails, the
                // failure is ignored and fileVersionInfo stays null, so only the attribute values
                // and fixed texts are used.
                if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
                {
                    try
                    {
                        fileVersionInfo = FileVersionInfo.GetVersionInfo(assemblyPath);
                    }
                    catch
                    {
                        // If FileVersionInfo fails, continue with assembly version info only
                    }
                }

                // Get assembly attributes
                var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                var productName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                var description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
                var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
                var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
                var fileVersionAttr = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

                Console.WriteLine("sla>=> Version Information");
                Console.WriteLine("─────────────────────────────────────────────────────────────────────────────");
                Console.WriteLine("Product Name    : " + (productName ?? fileVersionInfo?.ProductName ?? "slaCmdr"));
                Console.WriteLine("Description     : " + (description ?? fileVersionInfo?.FileDescription ?? "slacmdr - pilot your phantom speakers from the command line."));
                Console.WriteLine($"Assembly Version: {version}");
                Console.WriteLine("File Version    : " + (fileVersionAttr ?? fileVersionInfo?.FileVersion ?? version?.ToString() ?? "Unknown"));
                if (!string.IsNullOrEmpty(informationalVersion))
                {
                    Console.WriteLine("Product Version : " + informationalVersion);
                }
                Console.WriteLine("Copyright       : " + (copyright ?? fileVersionInfo?.LegalCopyright ?? "Dorvelor LLC 2025"));
                Console.WriteLine("Company         : " + (company ?? fileVersionInfo?.CompanyName ?? "Dorvelor LLC"));
                Console.WriteLine("Target Framework: .NET 8");

                // Get build information - try executable file first, then assembly metadata
                if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
                {
                    Console.WriteLine($"Build Date      : {File.GetLastWriteTime(assemblyPath):yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    // Fallback: try to get build date from assembly metadata or assembly file timestamp
                    var buildDate = GetAssemblyBuildDate(assembly);
                    if (buildDate.HasValue)
                    {
                        Console.WriteLine($"Build Date      : {buildDate.Value:yyyy-MM-dd HH:mm:ss}");
                    }
                }

                Console.WriteLine("─────────────────────────────────────────────────────────────────────────────");
            }
            catch (Exception ex)
            {
                Console.WriteLine("sla>=> Error retrieving version information: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries three sources in order: a metadata attribute keyed BuildDate whose value parses as
        /// a date, then the last write time of the assembly file, then null. Any exception also
        /// yields null, so ShowVersion leaves the build date line out instead of failing.
        /// </summary>
        private static DateTime? GetAssemblyBuildDate(Assembly assembly)
        {
            try
            {
                // Try to get build date from assembly metadata
                var buildDateAttribute = assembly.GetCustomAttribute<AssemblyMetadataAttribute>();
                if (buildDateAttribute?.Key == "BuildDate" &&
                    DateTime.TryParse(buildDateAttribute.Value, out var buildDate))
                {
                    return buildDate;
                }

                // Fallback: use assembly location file timestamp if available
                if (!string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location))
                {
                    return File.GetLastWriteTime(assembly.Location);
                }

                // Final fallback: return null (don't show build date)
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prints fixed text only; the accepted spellings of each command are listed by CLIHelp.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine("[help] - this");
            Console.WriteLine("[alias] - show CLI command alias");
            Console.WriteLine("[version] - show version information");
            Console.WriteLine("[config] - show/modify configuration settings");
            Console.WriteLine("[Use] systemIP");
            Console.WriteLine("[Set] (Groups | Systems | Devices)");
            Console.WriteLine("[Get] - now playing information");
            Console.WriteLine("[List] - current sources");
            Console.WriteLine("[PlaySource [sourceID]");
            Console.WriteLine("[Play | Pause] - currently selected source");
            Console.WriteLine("[VolUp | VolDown] - raise lower volume by 5%");
            Console.WriteLine("[cls] - clear screen.");
            Console.WriteLine("[exit | '<Enter>' | ctrl+C] - quit.");
        }

        /// <summary>
        /// Lists the spellings the switch in CLIMain accepts. It is plain text, kept in step with
        /// the case labels by hand.
        /// </summary>
        private static void CLIHelp()
        {
            Console.WriteLine("CLI Aliases --------------------------------------------------------------------");
            Console.WriteLine("case|alias|a");
            Console.WriteLine("case|d|devicemap - show devicemap");
            Console.WriteLine("case|de - edit device map in default editor");
            Console.WriteLine("case|help|h|?");
            Console.WriteLine("case|version|ver|v - show version information");
            Console.WriteLine("case|config|cfg - show/modify configuration settings");
            Console.WriteLine("case|use|u");
            Console.WriteLine("case|setnamespace|sns|ns|set");
            Console.WriteLine("case|groups|group|g");
            Console.WriteLine("case|systems|system|s");
            Console.WriteLine("case|devices|device|d");
            Console.WriteLine("case|getnowplaying|get|g");
            Console.WriteLine("case|getsourcelist|getlist|list|ls|li|l");
            Console.WriteLine("case|playsource|ps|pla");
            Console.WriteLine("case|play|pl");
            Console.WriteLine("case|pause|pa");
            Console.WriteLine("case|volup|vup|vu|v+|+");
            Console.WriteLine("case|voldown|vdown|vd|v-|-");
            Console.WriteLine("case|setvolume|vol - set volume to specific level");
            Console.WriteLine("case|cls - clear screen");
        }

        /// <summary>
        /// LoadAppConfig writes a default config file when none exists, so even viewing the
        /// settings can create slacmdr_config.json.
        /// </summary>
        private static void ShowCurrentConfig()
        {
            try
            {
                var config = ConfigManager.LoadAppConfig();
                Console.WriteLine("sla>=> Current Configuration");
                Console.WriteLine("─────────────────────────────────────────────────────────────────────────────");
                Console.WriteLine($"Enable Debug Output    : {config.EnableDebugOutput}");
                Console.WriteLine($"Enable Color Output    : {config.EnableColorOutput}");
                Console.WriteLine("Return Value Color     : " + config.ReturnValueColor);
                Console.WriteLine($"Enable Verbose Logging : {config.EnableVerboseLogging}");
                Console.WriteLine("─────────────────────────────────────────────────────────────────────────────");
                Console.WriteLine("sla>=> Configuration Commands:");
                Console.WriteLine("config debug true|false          - Enable/disable debug output");
                Console.WriteLine("config color true|false          - Enable/disable color output");
                Console.WriteLine("config returncolor <colorname>   - Set return value color");
                Console.WriteLine("config verbose true|false        - Enable/disable verbose logging");
                Console.WriteLine("config source <id> visible <t/f> - Show/hide a source");
                Console.WriteLine("config source <id> name <new>    - Set a friendly name for a source");
                Console.WriteLine("config reset                     - Reset to default settings");
            }
            catch (Exception ex)
            {
                Console.WriteLine("sla>=> Error loading configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// args is the whole lower-cased command line split on spaces: args[0] is "config", args[1]
        /// the setting and args[2] the value. Each setter saves the file and then calls
        /// ConsoleHelper.RefreshConfig; without the refresh, ConsoleHelper would keep its cached
        /// copy until restart. A value that does not parse as a boolean only prints the current
        /// setting and usage, and changes nothing.
        /// </summary>
        private static void HandleConfigCommand(string[] args)
        {
            if (args.Length < 2)
            {
                ShowCurrentConfig();
                return;
            }

            try
            {
                var config = ConfigManager.LoadAppConfig();
                var setting = args[1].ToLower();

                switch (setting)
                {
                    case "debug":
                        if (args.Length > 2 && bool.TryParse(args[2], out bool debugValue))
                        {
                            config.EnableDebugOutput = debugValue;
                            ConfigManager.SaveAppConfig(config);
                            ConsoleHelper.RefreshConfig();
                            Console.WriteLine($"sla>=> Debug output set to: {debugValue}");
                        }
                        else
                        {
                            Console.WriteLine($"sla>=> Current debug setting: {config.EnableDebugOutput}");
                            Console.WriteLine("sla>=> Usage: config debug true|false");
                        }
                        break;

                    case "color":
                        if (args.Length > 2 && bool.TryParse(args[2], out bool colorValue))
                        {
                            config.EnableColorOutput = colorValue;
                            ConfigManager.SaveAppConfig(config);
                            ConsoleHelper.RefreshConfig();
                            Console.WriteLine($"sla>=> Color output set to: {colorValue}");
                        }
                        else
                        {
                            Console.WriteLine($"sla>=> Current color setting: {config.EnableColorOutput}");
                            Console.WriteLine("sla>=> Usage: config color true|false");
                        }
                        break;

                    // The color name is stored without checking. ConsoleHelper maps names it does
                    // not know to blue when it prints.
                    case "returncolor":
                        if (args.Length > 2)
                        {
                            config.ReturnValueColor = args[2];
                            ConfigManager.SaveAppConfig(config);
                            ConsoleHelper.RefreshConfig();
                            Console.WriteLine("sla>=> Return value color set to: " + args[2]);
                        }
                        else
                        {
                            Console.WriteLine("sla>=> Current return color: " + config.ReturnValueColor);
                            Console.WriteLine("sla>=> Usage: config returncolor <blue|red|green|yellow|cyan|magenta|white|gray>");
                        }
                        break;

                    case "verbose":
                        if (args.Length > 2 && bool.TryParse(args[2], out bool verboseValue))
                        {
                            config.EnableVerboseLogging = verboseValue;
                            ConfigManager.SaveAppConfig(config);
                            ConsoleHelper.RefreshConfig();
                            Console.WriteLine($"sla>=> Verbose logging set to: {verboseValue}");
                        }
                        else
                        {
                            Console.WriteLine($"sla>=> Current verbose setting: {config.EnableVerboseLogging}");
                            Console.WriteLine("sla>=> Usage: config verbose true|false");
                        }
                        break;

                    // Source settings live in device_names.json, not in the app config loaded
                    // above, so this case leaves config untouched.
                    case "source":
                        HandleSourceConfigCommand(args);
                        break;

                    // A fresh AppConfig carries its initializer defaults: debug and color on, blue
                    // return values, verbose off.
                    case "reset":
                        config = new AppConfig();
                        ConfigManager.SaveAppConfig(config);
                        ConsoleHelper.RefreshConfig();
                        Console.WriteLine("sla>=> Configuration reset to defaults");
                        break;

                    default:
                        Console.WriteLine("sla>=> Unknown config setting: " + setting);
                        ShowCurrentConfig();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("sla>=> Error updating configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Expects "config source &lt;id&gt; &lt;property&gt; &lt;value...&gt;". The source must
        /// already have an entry in the device map's Sources. The method changes that SourceConfig
        /// in place and saves the map once at the end, and every error path returns before that
        /// save, so a rejected command leaves the file unchanged.
        /// </summary>
        private static void HandleSourceConfigCommand(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("sla>=> Usage: config source <ListID|SourceID> <property> <value>");
                Console.WriteLine("       properties: visible <true|false>, name <new_name>");
                return;
            }

            string identifier = args[2];
            string property = args[3].ToLower();
            var deviceMap = ConfigManager.LoadDeviceNameMap();

            string? sourceId = null;

            // Check if identifier is an integer (ListID)
            if (int.TryParse(identifier, out int listIndex))
            {
                // An integer is read as a list number into the cache from the last list, so it
                // must fall inside that list's bounds. A source ID made only of digits therefore
                // cannot be given directly.
                if (_lastFetchedSources == null || listIndex < 0 || listIndex >= _lastFetchedSources.Count)
                {
                    Console.WriteLine($"sla>=> Invalid list index: {listIndex}. Please run 'list' first and use a valid index.");
                    return;
                }
                sourceId = _lastFetchedSources[listIndex].SourceId;
            }
            else
            {
                // Treat as direct SourceID
                sourceId = identifier;
            }

            // This method never creates an entry; it only edits entries that some other code has
            // already written to device_names.json.
            if (sourceId == null || !deviceMap.Sources.TryGetValue(sourceId, out var config))
            {
                Console.WriteLine("sla>=> SourceID '" + identifier + "' not found in configuration. Run 'list' to populate it.");
                return;
            }

            switch (property)
            {
                case "visible":
                    if (args.Length >= 5 && bool.TryParse(args[4], out bool visible))
                    {
                        // SourceConfig is a class, so this changes the object held in
                        // deviceMap.Sources, and that object is what SaveDeviceNameMap writes out.
                        config.IsVisible = visible;
                        Console.WriteLine($"sla>=> Source '{sourceId}' visibility set to {visible}");
                    }
                    else
                    {
                        Console.WriteLine("sla>=> Invalid value for visible. Use 'true' or 'false'.");
                        return;
                    }
                    break;
                case "name":
                    if (args.Length >= 5)
                    {
                        // Every word after "name" is joined back together with single spaces. For
                        // example, "config source 2 name living room tv" stores "living room tv".
                        // The name is lower case because the whole input line was lower-cased.
                        var newName = string.Join(" ", args.Skip(4));
                        config.FriendlyName = newName;
                        Console.WriteLine($"sla>=> Source '{sourceId}' friendly name set to '{newName}'");
                    }
                    else
                    {
                        Console.WriteLine("sla>=> Please provide a new name for the source.");
                        return;
                    }
                    break;
                default:
                    Console.WriteLine("sla>=> Unknown source property: " + property + ". Supported properties: visible, name.");
                    return;
            }

            ConfigManager.SaveDeviceNameMap(deviceMap);
        }

        /// <summary>
        /// The result is trimmed and lower-cased. End of input comes back as "", which the main
        /// loop treats as exit.
        /// </summary>
        private static string GetInput()
        {
            // The prompt is written without a newline, so the user types on the same line.
            Console.Write("sla>");
            var r = Console.ReadLine();
            if (r != null)
                return r.Trim().ToLower();
            return "";
        }
    }
}
