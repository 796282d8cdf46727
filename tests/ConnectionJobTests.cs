/*
 * Each test drives the scripts through a Session, then checks the log, the host's printed output
 * and the messages the app receives for connection, game-state reports, request replies and
 * mission gating. Most checks first record OutputCount or ReceivedCount and then wait or assert
 * only on what came after it, so output from an earlier step cannot satisfy a later check.
 */
using System.IO;
using System.Linq;
using System.Threading;
using CrowdControl;
using Xunit;
using static Tests.Session;

namespace Tests
{
    /// <summary>Jobs 1 to 5: load, connection, game-state reports, request handling, mission gating.</summary>
    public class ConnectionJobTests
    {
        [Fact]
        public void Load_WritesLogAndDefaultSettingsAndTriesToConnect()
        {
            // With app set to false the session loads without the app, so the log must name the
            // address it will retry.
            using (var s = new Session(app: false))
            {
                s.WaitHost("script loaded: ExampleScript.Main");
                // The ini written on first load must equal the default contents exactly, not
                // merely contain them.
                Assert.Equal(CrowdControlSettings.GetDefaultIniContents(), File.ReadAllText(Path.Combine(s.Root, "CrowdControl.ini")));
                Assert.Contains("loaded (109 effects)", s.Log);
                Assert.Contains("will retry on 127.0.0.1:58430", s.Log);
            }
        }

        [Fact]
        public void Connect_LoseAndRegainTheApp()
        {
            using (var s = new Session(app: false))
            {
                s.StartApp();
                // Counting from here means the Disconnected line must appear after the app was
                // started.
                int connected = s.Host.OutputCount;
                s.WaitHost("Crowd Control v2.0.6 Connected");
                s.App.Dispose();
                s.WaitHost("Disconnected from Crowd Control", connected);
                // The second Connected is searched for only after this point, so the first
                // connection's line cannot satisfy it.
                int lost = s.Host.OutputCount;
                s.StartApp();
                s.WaitHost("Connected", lost);
            }
        }

        [Fact]
        public void GameState_ReportsChangesAnswersPollsAndResendsReady()
        {
            using (var s = new Session())
            {
                Assert.Equal("ready", (string)s.WaitMessage(m => (int)m["type"] == 253)["state"]);
                int from = s.App.ReceivedCount;
                // With ready resent every 0.5 s, 1.3 s of waiting gives room for at least two
                // resends.
                Thread.Sleep(1300);
                Assert.True(s.Messages(from).Count(m => (string)m["state"] == "ready") >= 2, "ready is resent every 0.5 s");

                foreach (string flag in new[] { "paused", "loading", "cutscene", "dead", "arrested", "control" })
                {
                    from = s.App.ReceivedCount;
                    // Control is the one flag switched off to make a bad state; every other flag
                    // is switched on. Paused, loading and cutscene report their own names, while
                    // dead, arrested and control all report badPlayerState.
                    bool on = flag != "control";
                    s.Do("set " + flag + (on ? " on" : " off"));
                    string expected = flag == "paused" || flag == "loading" || flag == "cutscene" ? flag : "badPlayerState";
                    s.WaitMessage(m => (string)m["state"] == expected, from);
                    if (flag == "paused")
                    {
                        // A poll sent while paused must get a type 253 reply that carries the
                        // poll's own id and the paused state.
                        int poll = s.App.Send("poll");
                        Assert.Equal("paused", (string)s.WaitMessage(m => (int)m["type"] == 253 && (int)m["id"] == poll, from)["state"]);
                    }
                    s.Do("set " + flag + (on ? " off" : " on"));
                    // Counting from the current ReceivedCount makes the wait skip any ready sent
                    // before the flag was restored.
                    s.WaitMessage(m => (string)m["state"] == "ready", s.App.ReceivedCount);
                }
            }
        }

        [Fact]
        public void Requests_RunOnATickAnswerOnceAndFailUnknownCodes()
        {
            using (var s = new Session())
            {
                int from = s.App.ReceivedCount;
                // The keepalive must get no reply with its id. The next id, keepAlive + 1, is
                // taken to be the givemoney request, which must get exactly one type 0 reply.
                int keepAlive = s.App.Send("keepalive");
                s.Expect(Success, "givemoney Viewer");
                Assert.Contains("money 60000", s.State());
                var unknown = s.Run("nosuchcode");
                Assert.Equal(Failure, (int)unknown["status"]);
                Assert.Equal("Request error for 'nosuchcode'", (string)unknown["message"]);
                Assert.DoesNotContain(s.Messages(from), m => (int)m["id"] == keepAlive);
                Assert.Single(s.Messages(from), m => (int)m["type"] == 0 && (int)m["id"] == keepAlive + 1);
            }
        }

        [Fact]
        public void Mission_GatesItsEffectsAndShowsTheBanner()
        {
            using (var s = new Session())
            {
                int from = s.App.ReceivedCount;
                s.Do("set mission on");
                s.WaitMessage(m => (string)m["code"] == "model_gang" && (int)m["status"] == 131, from);
                // Entering a mission must send status 131 for 14 codes, model_gang among them;
                // leaving it must send status 130 for 14 codes.
                Assert.Equal(14, s.Messages(from).Count(m => (int)m["type"] == 1 && (int)m["status"] == 131));
                Assert.Contains("[CC] Some effects unavailable in missions", s.Frame());

                from = s.App.ReceivedCount;
                int id = s.App.Send("tele_valentine");
                // The same request id is answered Retry while the mission runs and Success once it
                // ends.
                s.WaitResponse(id, from, Retry);
                s.Do("set mission off");
                s.WaitResponse(id, from, Success);
                Assert.Contains("at (-301, 790, 119)", s.State());
                Assert.Equal(14, s.Messages(from).Count(m => (int)m["type"] == 1 && (int)m["status"] == 130));
            }
        }
    }
}
