/*
 * Sends one playback or query command to a networked audio device over its HTTP control API and
 * reports the outcome as an integer code. RunCommand turns an operation flag into an API path,
 * normalises the namespace segment, then POSTs control actions or GETs queries through a
 * RestClient. For the now-playing query it parses the reply into CurrentSourceState and logs the
 * source ID. The nested classes are JSON shapes for the API's replies. Returned codes: 0 success,
 * -100 unknown operation, -11 HTTP failure, -22 now-playing parse failure.
 */
using DalSoft.RestClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace slacmdr
{
    public class DevialetIpControl
    {
        /// <summary>
        /// Returns the last numberCharacters characters, e.g. Rstr("abcdef", 2) gives "ef"; a count
        /// larger than the string's length or below zero makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string Rstr(string original, int numberCharacters)
        {
            return original.Substring(original.Length - numberCharacters, numberCharacters);
        }

        public class Device
        {
            public string Version { get; set; }
        }

        public class DeviceInfo
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string GroupId { get; set; }
            public string Model { get; set; }
            public Device Release { get; set; }
            public string Role { get; set; }
            public string Serial { get; set; }
            public string SystemId { get; set; }
        }

        public class Source
        {
            public string DeviceId { get; set; }
            public string SourceId { get; set; }
            public string Type { get; set; }
            public string Name { get; set; }
            public bool? StreamLockAvailable { get; set; }
        }

        public class Volume
        {
            /// <summary>
            /// Maps the JSON key "volume"; the nullable int stays null when the key is absent.
            /// </summary>
            [JsonProperty("volume")]
            public int? CurrentVolume { get; set; }
        }

        /// <summary>
        /// Accepts a source list under any of three JSON keys, so replies using "sources", "items"
        /// or "data" all deserialize.
        /// </summary>
        public class Sources
        {
            [JsonProperty("sources")]
            public List<Source> SourcesList { get; set; }

            [JsonProperty("items")]
            public List<Source> Items { get; set; }

            [JsonProperty("data")]
            public List<Source> Data { get; set; }

            /// <summary>
            /// Tells Json.NET to use the parameterless constructor and fill the lists through their
            /// setters instead of calling the list constructor.
            /// </summary>
            [JsonConstructor]
            public Sources() { }

            public Sources(List<Source> sources)
            {
                SourcesList = sources;
            }

            /// <summary>
            /// Returns the first non-null of the three lists, checked in the order sources, items,
            /// data; null if none was present.
            /// </summary>
            public List<Source> GetSources()
            {
                return SourcesList ?? Items ?? Data;
            }

            /// <summary>
            /// Writes only SourcesList, which GetSources checks first, so the value set here wins
            /// over Items and Data.
            /// </summary>
            public void SetSources(List<Source> value)
            {
                SourcesList = value;
            }
        }

        public class CurrentSourceState
        {
            public List<string> AvailableOptions { get; set; }
            public Metadata Metadata { get; set; }
            public string MuteState { get; set; }
            public string PlayingState { get; set; }
            public Source Source { get; set; }
        }

        public class Group
        {
            public string GroupId { get; set; }
            public string DeviceId { get; set; }
            public string SourceId { get; set; }
        }

        public class System
        {
            public string GroupId { get; set; }
            public string SystemId { get; set; }
            public string SystemName { get; set; }
        }

        public class Metadata
        {
            public string Artist { get; set; }
            public string Album { get; set; }
            public string Title { get; set; }
            public string CoverArtUrl { get; set; }
        }
        public class PlayStatus
        {
            public string SourceID { get; set; }
            public string DeviceID { get; set; }
            public string Type { get; set; }
            public string PlayingState { get; set; }
            public string MuteState { get; set; }
            public string Metadata { get; set; }
            public string AvalibleOperations { get; set; }
        }

        public static async Task<int> RunCommand(string IpAddress, string RNS, string Operation)
        {
            string StringToPost;
            string Response = "";

            Console.WriteLine($"[DEBUG] RunCommand called - IP: {IpAddress}, RNS: {RNS}, Operation: {Operation}");

            // A null Operation matches no case and falls to default, so it also returns -100.
            switch (Operation)
            {
                case "-getnowplaying":
                    StringToPost = "/current/sources/current";
                    break;
                case "-getsourcelist":
                    StringToPost = "/current/sources";
                    break;
                case "-play":
                    StringToPost = "/current/sources/current/playback/play";
                    break;
                case "-pause":
                    StringToPost = "/current/sources/current/playback/pause";
                    break;
                case "-volUp":
                    StringToPost = "/current/sources/current/soundControl/volumeUp";
                    break;
                case "-volDown":
                    StringToPost = "/current/sources/current/soundControl/volumeDown";
                    break;
                default:
                    Console.WriteLine($"[ERROR] Unknown operation: {Operation}");
                    return (-100);
            }

            // Matching is case-insensitive and accepts singular or plural; anything unrecognised
            // becomes "groups". A null RNS throws here, before the try block, so the exception
            // leaves the method.
            switch (RNS.ToLower())
            {
                case "group":
                case "groups":
                    RNS = "groups";
                    break;
                case "system":
                case "systems":
                    RNS = "systems";
                    break;
                case "device":
                case "devices":
                    RNS = "devices";
                    break;
                default:
                    Console.WriteLine($"[WARNING] Unknown namespace '{RNS}', defaulting to 'groups'");
                    RNS = "groups";
                    break;
            }

            // Declared outside the try so the now-playing step below can reuse the same client;
            // every path that fails to assign it returns first.
            RestClient restClient;
            try
            {
                restClient = new RestClient("http://" + IpAddress + ":80/ipcontrol/v1/");
                var fullPath = restClient.BaseUri + RNS + StringToPost;
                Console.WriteLine($"[HTTP] Attempting operation at: {fullPath}");

                // Use GET for queries, POST only for play/pause/vol
                if (Operation.StartsWith("-play") || Operation.StartsWith("-pause") || Operation.StartsWith("-vol"))
                {
                    Console.WriteLine($"[HTTP][POST] Sending POST to: {RNS}{StringToPost}");
                    await restClient.Resource(RNS + StringToPost).Post();
                    Console.WriteLine($"[HTTP][POST] Command sent successfully");
                }
                else
                {
                    Console.WriteLine($"[HTTP][GET] Sending GET to: {RNS}{StringToPost}");
                    // Keeps the GET body so -getnowplaying can parse it without a second request;
                    // -getsourcelist only logs it.
                    Response = await restClient.Resource(RNS + StringToPost).Get();
                    Console.WriteLine($"[HTTP][GET] Response: {Response}");
                }
            }
            catch (Exception ServerError)
            {
                Console.WriteLine($"[ERROR] HTTP request failed: {ServerError.Message}");
                Console.WriteLine($"[ERROR] Full exception: {ServerError}");
                return (-11);
            }

            // Only the now-playing query is parsed; other successful operations go straight to the
            // success return.
            if (Operation == "-getnowplaying")
            {
                try
                {
                    // Refetches the current-source path when the earlier GET returned an empty
                    // body.
                    if (string.IsNullOrEmpty(Response))
                    {
                        Response = await restClient
                            .Resource(RNS + "/current/sources/current").Get();
                    }

                    Console.WriteLine($"[DEBUG] Current source state: {Response}");

                    // Only Source.SourceId is read and logged; the parsed state is not returned,
                    // so the method's result is still just a code.
                    var currentSourceState = JsonConvert.DeserializeObject<CurrentSourceState>(Response);
                    if (currentSourceState != null && currentSourceState.Source?.SourceId != null)
                    {
                        Console.WriteLine($"[INFO] Current source ID: {currentSourceState.Source.SourceId}");
                    }
                    else
                    {
                        Console.WriteLine($"[WARNING] No current source found or source ID is null");
                    }
                }
                catch (Exception ServerError)
                {
                    // Logs just the last 33 characters of the exception text to keep the message
                    // short.
                    Console.WriteLine("No CURRENT source ->" + Rstr(ServerError.ToString(), 33));
                    return (-22);
                }
            }

            Console.WriteLine($"[SUCCESS] Operation completed successfully");
            return (0);
        }
    }
}
