// Stand-in for a Devialet speaker's IP Control API, so that every slacmdr command has a peer.
// It listens on http://ADDRESS:80/ (ADDRESS from the first argument, default 127.0.0.1), keeps
// three sources on two devices, the current source, playing and mute state and the volume in
// memory, and prints one line per request it serves. Over mDNS it advertises itself as
// "<NAME>-ipcontrol" of _http._tcp (NAME from the second argument, default "Living room") with
// the TXT pairs of an IP Control host.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PhantomStandIn
{
    class Program
    {
        static readonly JObject[] Sources =
        {
            Source("a1f0c3d2-0000-4000-8000-00000000d001", "5e1c7a90-0000-4000-8000-00000000c001", "spotifyconnect"),
            Source("a1f0c3d2-0000-4000-8000-00000000d001", "5e1c7a90-0000-4000-8000-00000000c002", "optical"),
            Source("b2e1d4c3-0000-4000-8000-00000000d002", "5e1c7a90-0000-4000-8000-00000000c003", "airplay2"),
        };

        static JObject current = Sources[0];
        static string playingState = "paused";
        static string muteState = "unmuted";
        static int volume = 30;

        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{address}:80/");
            listener.Start();
            var profile = new ServiceProfile($"{(args.Length > 1 ? args[1] : "Living room")}-ipcontrol", "_http._tcp", 80, new[] { IPAddress.Parse(address) });
            profile.AddProperty("manufacturer", "Devialet");
            profile.AddProperty("ipControlVersion", "1");
            profile.AddProperty("path", "/ipcontrol/v1");
            var discovery = new ServiceDiscovery();
            discovery.Advertise(profile);
            Console.WriteLine($"PhantomStandIn listening on http://{address}:80/ as {profile.FullyQualifiedName}");
            while (true)
            {
                var context = listener.GetContext();
                string method = context.Request.HttpMethod;
                string path = context.Request.Url!.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                int status;
                JToken answer;
                try
                {
                    (status, answer) = Route(method, path, body);
                }
                catch (Exception e)
                {
                    (status, answer) = (400, Error(e.Message));
                }
                string text = answer.ToString(Formatting.None);
                Console.WriteLine($"{method} {path} {body} -> {status} {text}");
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static (int, JToken) Route(string method, string path, string body)
        {
            var match = Regex.Match(path, "^/ipcontrol/v1/(groups|systems|devices)/current/sources(/.*)?$");
            string rest = match.Groups[2].Value;
            switch (match.Success ? method + " " + rest : "")
            {
                case "GET ":
                    return (200, new JObject { ["sources"] = new JArray(Sources) });
                case "GET /current":
                    return (200, new JObject
                    {
                        ["source"] = current,
                        ["playingState"] = playingState,
                        ["muteState"] = muteState,
                        ["metadata"] = new JObject { ["artist"] = "Stand-in", ["album"] = "", ["title"] = current["type"] },
                        ["availableOperations"] = new JArray(playingState == "playing" ? "pause" : "play"),
                    });
                case "POST /current/playback/play":
                    playingState = "playing";
                    return (200, new JObject());
                case "POST /current/playback/pause":
                    playingState = "paused";
                    return (200, new JObject());
                case "GET /current/soundControl/volume":
                    return (200, new JObject { ["volume"] = volume });
                case "POST /current/soundControl/volume":
                    volume = Math.Clamp((int)JObject.Parse(body)["volume"]!, 0, 100);
                    return (200, new JObject());
                case "POST /current/soundControl/volumeUp":
                    volume = Math.Min(volume + 5, 100);
                    return (200, new JObject());
                case "POST /current/soundControl/volumeDown":
                    volume = Math.Max(volume - 5, 0);
                    return (200, new JObject());
            }
            var play = Regex.Match(rest, "^/([^/]+)/playback/play$");
            var source = Sources.FirstOrDefault(s => (string?)s["sourceId"] == play.Groups[1].Value);
            if (match.Success && method == "POST" && play.Success && source != null)
            {
                current = source;
                playingState = "playing";
                return (200, new JObject());
            }
            return (404, Error($"{method} {path}: not found"));
        }

        static JObject Source(string deviceId, string sourceId, string type)
        {
            return new JObject { ["deviceId"] = deviceId, ["sourceId"] = sourceId, ["type"] = type };
        }

        static JObject Error(string message)
        {
            return new JObject { ["error"] = message };
        }
    }
}
