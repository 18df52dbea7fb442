using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace slacmdr.Tests
{
    /// <summary>Runs the built slacmdr in its own temporary working folder.</summary>
    public class Slacmdr
    {
        public static readonly string Root = FindRoot();

        /// <summary>
        /// Made once per Slacmdr instance, so all runs within one test share the map and config
        /// files there.
        /// </summary>
        public string WorkDir { get; } = Directory.CreateTempSubdirectory("slacmdr-").FullName;

        public string MapFile => Path.Combine(WorkDir, "device_names.json");

        public (int Code, string Output) Run(string? input, params string[] args)
        {
            // Standard error is appended after all standard output, not interleaved with it.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net8.0/slacmdr.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Puts the repository's stubs folder first on PATH, with ':' as on Unix, so a program
            // there shadows a system one of the same name.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using var process = Process.Start(info)!;
            if (input != null)
            {
                process.StandardInput.Write(input);
            }
            // Closing stdin even when there is no input makes reads see end of input instead of
            // waiting.
            process.StandardInput.Close();
            // Both streams are drained asynchronously before the wait, so a full pipe cannot stall
            // the child.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 30 seconds the whole process tree is killed and the test fails.
            if (!process.WaitForExit(30000))
            {
                process.Kill(true);
                Assert.Fail("slacmdr did not end");
            }
            return (process.ExitCode, output.Result + error.Result);
        }

        /// <summary>
        /// Starts slacmdr under script, which gives it a terminal: Console.ReadKey, colours and
        /// clearing need one.
        /// </summary>
        public Process Terminal(params string[] args)
        {
            var info = new ProcessStartInfo("script") { WorkingDirectory = WorkDir, RedirectStandardInput = true, RedirectStandardOutput = true };
            // For script, -q is quiet, -e returns the child's exit code and -c runs the command;
            // /dev/null discards the typescript.
            info.ArgumentList.Add("-qec");
            info.ArgumentList.Add("dotnet " + Path.Combine(Root, "src/bin/Debug/net8.0/slacmdr.dll") + " " + string.Join(" ", args));
            info.ArgumentList.Add("/dev/null");
            info.Environment["TERM"] = "xterm";
            return Process.Start(info)!;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' folder to the first folder that holds
            // src/slacmdr.csproj.
            while (!File.Exists(Path.Combine(dir.FullName, "src/slacmdr.csproj")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }
    }

    /// <summary>Starts the stand-in speaker on 127.0.0.1 and reads its state over HTTP.</summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Source ids in the order StandIn lists them, at indexes 0 to 2.
        /// </summary>
        public const string Spotify = "5e1c7a90-0000-4000-8000-00000000c001";
        public const string Optical = "5e1c7a90-0000-4000-8000-00000000c002";
        public const string AirPlay = "5e1c7a90-0000-4000-8000-00000000c003";

        private static readonly HttpClient Http = new HttpClient();
        private readonly Process _process;

        /// <summary>
        /// The name is passed as StandIn's second argument and becomes the prefix of the advertised
        /// instance name.
        /// </summary>
        public StandIn(string name = "Living room")
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Slacmdr.Root, "stubs/PhantomStandIn/bin/Debug/net8.0/PhantomStandIn.dll"));
            info.ArgumentList.Add("127.0.0.1");
            info.ArgumentList.Add(name);
            _process = Process.Start(info)!;
            var listening = new ManualResetEventSlim();
            // Every output line is logged; a line containing "listening", or the null that ends
            // the stream, releases the wait.
            _process.OutputDataReceived += (s, e) =>
            {
                lock (_log)
                {
                    _log.Add(e.Data ?? "");
                }
                if (e.Data == null || e.Data.Contains("listening"))
                {
                    listening.Set();
                }
            };
            _process.BeginOutputReadLine();
            // An early exit also sets the event through the null line, so HasExited separates a
            // crash from a successful start.
            if (!listening.Wait(30000) || _process.HasExited)
            {
                Dispose();
                Assert.Fail("the stand-in did not start");
            }
            lock (_log)
            {
                // Drops the startup line, so Requests returns only lines for served requests.
                _log.Clear();
            }
        }

        private readonly List<string> _log = new();

        /// <summary>
        /// The request lines served so far, then forgotten. A GET of its own marks the end, since
        /// the stand-in prints each line before it answers.
        /// </summary>
        public List<string> Requests()
        {
            // StandIn logs the marker GET like any request (it answers 404), and it prints each
            // line before answering. So once the marker is logged, every earlier request is logged
            // too.
            Http.GetAsync("http://127.0.0.1/ipcontrol/v1/marker").Result.Dispose();
            // Polls every 50 ms; after 100 tries, about 5 seconds, it returns whatever is logged
            // even without the marker.
            for (int i = 0; ; i++)
            {
                lock (_log)
                {
                    if (_log.Exists(l => l.Contains("/marker")) || i == 100)
                    {
                        // Lines logged after the marker are cleared too.
                        var served = _log.TakeWhile(l => !l.Contains("/marker")).ToList();
                        _log.Clear();
                        return served;
                    }
                }
                Thread.Sleep(50);
            }
        }

        public JObject Get(string path)
        {
            // Reads through the groups path only, which is enough because StandIn keeps a single
            // state for all three namespaces.
            return JObject.Parse(Http.GetStringAsync("http://127.0.0.1/ipcontrol/v1/groups/current/" + path).Result);
        }

        public string CurrentSource => (string)Get("sources/current")["source"]!["sourceId"]!;

        public string PlayingState => (string)Get("sources/current")["playingState"]!;

        public int Volume => (int)Get("sources/current/soundControl/volume")["volume"]!;

        /// <summary>
        /// Kills the server and waits for it to exit, so port 80 is free before the next StandIn
        /// starts.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
