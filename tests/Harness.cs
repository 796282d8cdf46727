using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using InteractionApp;
using Newtonsoft.Json.Linq;
using ScriptHost;
using Xunit;

// Every test plays the app on the mod's one port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A game folder with the mod in its scripts folder, the host program running it and, unless
    /// asked otherwise, the app stand-in it is connected to.
    /// </summary>
    public sealed class Session : IDisposable
    {
        // Response statuses, as the app reads them.
        public const int Success = 0, Failure = 1, Retry = 3, Paused = 6, Resumed = 7, Finished = 8;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N"));
        public ScriptDomain Host;
        public AppServer App;

        public Session(bool app = true, string ini = null, int earlierRuns = 0)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Root, "scripts"));
            foreach (string file in new[] { "ScriptHost.exe", "RDR2.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(Root, file));
            foreach (string file in new[] { "ExampleScript.dll", "CrowdControl.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(Root, "scripts", file));
            if (ini != null)
                File.WriteAllText(Path.Combine(Root, "CrowdControl.ini"), ini);
            for (int run = 0; run < earlierRuns; run++)
            {
                var start = new ProcessStartInfo(Path.Combine(Root, "ScriptHost.exe"))
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Root };
                using (Process program = Process.Start(start))
                {
                    program.StandardInput.WriteLine("quit");
                    program.StandardOutput.ReadToEnd();
                    program.WaitForExit();
                }
            }

            if (app)
                StartApp();
            Host = ScriptDomain.Start(Root);
            if (app)
                WaitHost("Connected");
        }

        public string LogPath => Path.Combine(Root, "CrowdControl.log");

        /// <summary>The log beside the scripts folder, read while the mod may be writing it.</summary>
        public string Log
        {
            get
            {
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public void WaitLog(string text) => Assert.True(SpinWait.SpinUntil(() => Log.Contains(text), 8000), "never logged: " + text);

        public void StartApp()
        {
            App = new AppServer();
            App.Start();
        }

        public string Do(string command) => Host.Do(command);

        public string State() => Do("state");

        /// <summary>The text drawn in the last whole frame.</summary>
        public string Frame()
        {
            Thread.Sleep(50);
            return Do("frame");
        }

        /// <summary>Waits for a host line holding text, printed after line number from.</summary>
        public string WaitHost(string text, int from = 0, int timeoutMs = 8000)
        {
            string line = null;
            Assert.True(SpinWait.SpinUntil(() => (line = Host.OutputFrom(from).FirstOrDefault(l => l.Contains(text))) != null, timeoutMs),
                "host never printed: " + text);
            return line;
        }

        public List<JObject> Messages(int from = 0) => App.ReceivedFrom(from).Select(JObject.Parse).ToList();

        public JObject WaitMessage(Func<JObject, bool> match, int from = 0, int timeoutMs = 8000)
        {
            JObject found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = Messages(from).FirstOrDefault(match)) != null, timeoutMs),
                "the app never received the message");
            return found;
        }

        public JObject WaitResponse(int id, int from = 0, int status = -1) =>
            WaitMessage(m => (int)m["type"] == 0 && (int)m["id"] == id && (status < 0 || (int)m["status"] == status), from);

        /// <summary>Sends one request from the app and returns the first response to it.</summary>
        public JObject Run(string request)
        {
            int from = App.ReceivedCount;
            int id = App.Send(request);
            Assert.NotEqual(0, id);
            return WaitResponse(id, from);
        }

        /// <summary>Sends one request and asserts the status of its first response.</summary>
        public void Expect(int status, string request) => Assert.Equal(status, (int)Run(request)["status"]);

        public void Dispose()
        {
            ScriptDomain.Stop(Host);
            App?.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
