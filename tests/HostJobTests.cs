using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Session;

namespace Tests
{
    /// <summary>Jobs 19 to 24: hotkeys, on-screen text, settings, log, shutdown and spawn upkeep.</summary>
    public class HostJobTests
    {
        [Fact]
        public void Hotkeys_HideBannersPinTheOverlayAndReconnect()
        {
            // With app: false no app is listening, so the F9 reconnect fails and the overlay
            // reports not connected until StartApp brings one up.
            using (var s = new Session(app: false))
            {
                s.Do("F10");
                Assert.Contains("=== Crowd Control DEBUG v2.0.6 ===", s.Frame());
                s.Do("F10");
                Assert.DoesNotContain("DEBUG", s.Frame());
                s.Do("F8");
                Assert.Contains("drawn: Crowd Control status text hidden", s.Frame());
                Assert.Contains("subtitle: Crowd Control reconnect failed (F9)", s.Do("F9"));
                Assert.Contains("Connected: NO", s.Frame());
                // Recording the output count first means the wait below accepts only a "Connected"
                // line printed after the app started.
                int from = s.Host.OutputCount;
                s.StartApp();
                s.WaitHost("Crowd Control v2.0.6 Connected", from);
                // The stopwatch times only the F9 call, which must return within 1500 ms; the
                // failure message names stopping the monitor as the slow part.
                var watch = Stopwatch.StartNew();
                Assert.Contains("subtitle: Crowd Control v2.0.6 Reconnected (F9)", s.Do("F9"));
                Assert.True(watch.ElapsedMilliseconds < 1500, "stopping the monitor took " + watch.ElapsedMilliseconds + " ms");
            }
        }

        [Fact]
        public void BannersAndOverlay_DrawCutsceneMissionDebugLinesAndNamePlates()
        {
            // Session writes this as CrowdControl.ini before the host starts, turning on the debug
            // overlay and name plates and priming the text pool every 250 ms.
            const string ini = "ShowStateDebugOverlay=true\nShowCrowdControlNamePlates=true\nTextPoolPrimeIntervalMs=250\n";
            using (var s = new Session(ini: ini))
            {
                s.Expect(Success, "spawnnpc Alice");
                Assert.Contains("drawn: Alice", s.Frame());
                s.Do("set cutscene on");
                s.Do("set mission on");
                string frame = s.Frame();
                Assert.Contains("drawn: [CC] Effects queue in cutscenes", frame);
                Assert.Contains("drawn: [CC] Some effects unavailable in missions", frame);
                Assert.Contains("drawn: In mission: TRUE", frame);
                Assert.Contains("drawn: >>> CC REPORTING: cutscene <<<", frame);
                // Frame sleeps 50 ms before each read, so this keeps polling until the overlay's
                // text-pool draw count is no longer zero, for up to 8 seconds.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => !s.Frame().Contains("text-pool draws: 0"), 8000), "text-pool priming draws");
            }
        }

        [Fact]
        public void Settings_AreParsedClampedStrippedAndMissingKeysWrittenBack()
        {
            // The input mixes trailing ";" and "#" comments, an out-of-range batch size of 500 and
            // a non-numeric delay; the log line below expects these read as 100 and 50 ms.
            const string ini = "[General]\nShowCrowdControlNamePlates = yes ; names\n\n[Effects]\nEffectBatchSize=500\n" +
                "EffectBatchDelayMs=abc # not a number\nPrimeTextPool=true\n";
            using (var s = new Session(app: false, ini: ini))
            {
                s.WaitHost("script loaded");
                Assert.Contains("namePlates=True textPoolPrime=250ms debugOverlay=False f9DebugMs=5000 effectBatch=100x50ms", s.Log);
                string written = File.ReadAllText(Path.Combine(s.Root, "CrowdControl.ini"));
                // Carriage returns are removed first so the expected [Debug] block matches whether
                // the file was written with CRLF or LF endings.
                Assert.Contains("[Debug]\n; Always show the in-game state debug overlay\nShowStateDebugOverlay=false", written.Replace("\r", ""));
                Assert.Contains("TextPoolPrimeIntervalMs=250", written);
                // Writing back missing keys must not add a second EffectBatchSize, and an existing
                // line must keep its spacing and trailing comment.
                Assert.Single(Regex.Matches(written, "EffectBatchSize=").Cast<Match>());
                Assert.Contains("ShowCrowdControlNamePlates = yes ; names", written);
            }
        }

        [Fact]
        public void Log_IsWrittenBesideAndInTheScriptsFolderKeepingTheLastThreeSessions()
        {
            // Three earlier runs plus this one make four sessions; keeping the last three gives
            // three start lines, and only the two finished earlier ones have exit markers.
            using (var s = new Session(app: false, earlierRuns: 3))
            {
                s.WaitHost("script loaded");
                string log = s.Log;
                Assert.Equal(3, Regex.Matches(log, "Crowd Control log started").Count);
                Assert.Equal(2, Regex.Matches(log, @"Clean exit marker written \(script-shutdown\)").Count);
                Assert.Contains("loaded (109 effects)", File.ReadAllText(Path.Combine(s.Root, "scripts", "CrowdControl.log")));
            }
        }

        [Fact]
        public void Shutdown_WritesTheCleanExitMarkerReleasesSpawnsAndStopsTheClient()
        {
            using (var s = new Session())
            {
                // The start time is set a second early so the marker's write-time check tolerates
                // coarse file timestamps.
                DateTime start = DateTime.UtcNow.AddSeconds(-1);
                s.Expect(Success, "spawnnpc");
                s.Expect(Success, "spawncar");
                string quit = s.Do("quit");
                Assert.Contains("native SET_PED_AS_NO_LONGER_NEEDED(1006)", quit);
                Assert.Contains("native SET_VEHICLE_AS_NO_LONGER_NEEDED(1007)", quit);
                // The marker lives under local application data, outside Root, so Session's
                // cleanup does not remove it.
                string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrowdControlRDR2", "clean-exit.txt");
                Assert.EndsWith("|script-shutdown", File.ReadAllText(marker));
                Assert.True(File.GetLastWriteTimeUtc(marker) >= start);
                Assert.Contains("Disconnected from Crowd Control (stop)", s.Log);
                Assert.True(System.Threading.SpinWait.SpinUntil(() => !s.App.IsConnected, 3000));
            }
        }

        [Fact]
        public void SpawnUpkeep_ReleasesDeadAndFarSpawns()
        {
            using (var s = new Session())
            {
                // Starting from this count keeps the release checks to output produced by this
                // test's own requests.
                int from = s.Host.OutputCount;
                s.Expect(Success, "spawnnpc");
                s.Expect(Success, "spawncar");
                s.Expect(Success, "killnpcs");
                s.WaitHost("native SET_PED_AS_NO_LONGER_NEEDED(1006)", from, 3000);
                // Killing the NPCs releases only the ped; the car stays held until the teleport
                // moves the player away from it.
                Assert.DoesNotContain(s.Host.OutputFrom(from), l => l.Contains("SET_VEHICLE_AS_NO_LONGER_NEEDED"));
                s.Expect(Success, "tele_armadillo");
                s.WaitHost("native SET_VEHICLE_AS_NO_LONGER_NEEDED(1007)", from, 3000);
            }
        }
    }
}
