/*
 * Holds the last game state pushed by the game tick and answers state queries from other threads,
 * all under one lock. UpdateFromGameTick stores the state, its pause signals and a timestamp.
 * GetEffectiveState and GetPollResponseState read it back but report "paused" once ticks have
 * stopped long enough. Before any tick arrives, they fall back to the last state actually sent,
 * which send paths record through NoteReportedState.
 */
using System;

namespace CrowdControl
{
    /// <summary>
    /// Thread-safe snapshot of the last tick-derived game state.
    /// Outbound GameUpdates use this so socket/poll threads never out-speak the real engine state.
    /// </summary>
    public static class GameStateCache
    {
        private static readonly object Sync = new object();
        private static string cachedState = "unknown";
        private static long lastTickUtcTicks;
        private static bool hasTick;
        private static bool lastPauseMenu;
        private static bool lastSimFrozen;
        private static bool lastControlOn = true;
        private static string lastReportedState = "unknown";
        private static string lastSendDebugContext = "";

        private static readonly long PauseInferThresholdTicks = TimeSpan.FromMilliseconds(4000).Ticks;
        private static readonly long StaleReadyPauseThresholdTicks = TimeSpan.FromMilliseconds(1500).Ticks;
        private static readonly long HardPauseThresholdTicks = TimeSpan.FromSeconds(10).Ticks;

        public static void UpdateFromGameTick(string state, bool pauseMenu, bool simFrozen, bool playerControlOn, string sendDebugContext = null)
        {
            lock (Sync)
            {
                // A null state is stored as "unknown"; a blank debug context keeps the previous
                // one.
                cachedState = state ?? "unknown";
                lastPauseMenu = pauseMenu;
                lastSimFrozen = simFrozen;
                lastControlOn = playerControlOn;
                lastTickUtcTicks = DateTime.UtcNow.Ticks;
                hasTick = true;
                if (!string.IsNullOrWhiteSpace(sendDebugContext))
                    lastSendDebugContext = sendDebugContext;
            }
        }

        public static string GetSendDebugContext()
        {
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(lastSendDebugContext))
                    return "signals=(no game tick yet)";
                return lastSendDebugContext;
            }
        }

        public static bool IsTickStale
        {
            get
            {
                lock (Sync)
                {
                    if (!hasTick)
                        return false;
                    // False before the first tick, so startup is never reported as stale.
                    return (DateTime.UtcNow.Ticks - lastTickUtcTicks) > PauseInferThresholdTicks;
                }
            }
        }

        public static bool IsTickStaleForPause
        {
            get { return IsTickStale; }
        }

        public static void NoteReportedState(string state)
        {
            // Blank and "unknown" are ignored, so a fallback answer never replaces the last real
            // state sent.
            if (string.IsNullOrWhiteSpace(state) || state == "unknown")
                return;

            lock (Sync)
            {
                lastReportedState = state;
            }
        }

        public static string GetEffectiveState()
        {
            lock (Sync)
            {
                return GetEffectiveStateLocked();
            }
        }

        /// <summary>
        /// On polls, never report a stale "ready" tick as live ready while pause is detected from input.
        /// </summary>
        public static string GetPollResponseState()
        {
            lock (Sync)
            {
                // Before any tick, answers with the last state reported to the server, or
                // "unknown" if none was reported.
                if (!hasTick)
                {
                    if (lastReportedState != "unknown")
                        return lastReportedState;
                    return "unknown";
                }
                return GetEffectiveStateLocked();
            }
        }

        private static string GetEffectiveStateLocked()
        {
            if (!hasTick)
            {
                if (lastReportedState != "unknown")
                    return lastReportedState;
                return "unknown";
            }

            // Three time rules downgrade the cached state. A "ready" state older than 1.5 s reads
            // as paused. Past 4 s, a pause menu, frozen simulation, lost player control or cached
            // "paused" gives paused, and past 10 s the result is paused regardless. Example: a
            // ready tick 2 s old gives "paused", while a non-ready state with no pause signals
            // stays as cached until 10 s.
            long sinceTick = DateTime.UtcNow.Ticks - lastTickUtcTicks;

            if (sinceTick > StaleReadyPauseThresholdTicks && cachedState == "ready")
                return "paused";

            if (sinceTick > PauseInferThresholdTicks)
            {
                if (lastPauseMenu || lastSimFrozen || !lastControlOn || cachedState == "paused")
                    return "paused";
                if (sinceTick > HardPauseThresholdTicks)
                    return "paused";
            }

            return cachedState ?? "unknown";
        }

        public static long MillisecondsSinceLastTick
        {
            get
            {
                lock (Sync)
                {
                    if (!hasTick)
                        return -1;
                    // -1 means no tick has arrived yet.
                    return (long)TimeSpan.FromTicks(DateTime.UtcNow.Ticks - lastTickUtcTicks).TotalMilliseconds;
                }
            }
        }

        public static void Reset()
        {
            lock (Sync)
            {
                cachedState = "unknown";
                lastReportedState = "unknown";
                lastSendDebugContext = "";
                lastTickUtcTicks = 0;
                hasTick = false;
                lastPauseMenu = false;
                lastSimFrozen = false;
                lastControlOn = true;
            }
            // Runs outside the lock. It clears CrowdGameUpdate's last-logged state, so the next
            // outbound update is logged even if its state has not changed.
            CrowdGameUpdate.ResetOutboundLogState();
        }
    }
}
