// Stand-in for the game host (not the real game or its script API): it holds plainly the state
// that the mod reads and writes, and prints what the mod does to it. ScriptHost drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using RDR2.Math;

namespace RDR2
{
    internal static class Host
    {
        private static readonly object Sync = new object();
        private static readonly List<string> output = new List<string>();
        private static HashSet<string> lastTickNatives = new HashSet<string>();
        private static HashSet<string> tickNatives = new HashSet<string>();
        private static List<string> frameText = new List<string>();
        internal static List<string> LastFrameText = new List<string>();
        internal static int TextPoolDraws, LastTextPoolDraws;

        /// <summary>Answers told for natives called by hash; a told answer is also written through pointer arguments.</summary>
        internal static readonly Dictionary<ulong, double> Answers = new Dictionary<ulong, double>();
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static bool Paused, Loading, InMission, Arrested, ControlOn = true;
        internal static int GameTime;
        internal static int NextHandle = 1000;
        internal static uint NextRelationshipGroup = 1;
        internal static readonly Player Player = new Player();

        internal static void Print(string line)
        {
            lock (Sync)
                output.Add(line);
            Console.WriteLine(line);
        }

        internal static string[] OutputFrom(int index)
        {
            lock (Sync)
                return output.Skip(index).ToArray();
        }

        internal static int OutputCount
        {
            get { lock (Sync) return output.Count; }
        }

        /// <summary>Prints a native call, unless the same call was already made this tick or the tick before (per-tick polls print once).</summary>
        internal static void Native(string name, params object[] args)
        {
            string line = "native " + name + "(" + string.Join(", ", args) + ")";
            lock (Sync)
            {
                if (!tickNatives.Add(line) || lastTickNatives.Contains(line))
                    return;
            }
            Print(line);
        }

        internal static void Draw(string caption)
        {
            lock (Sync)
            {
                if (!frameText.Contains(caption))
                    frameText.Add(caption);
            }
        }

        /// <summary>Ends a frame: keeps what was drawn and lets moving entities slow down.</summary>
        internal static void EndTick()
        {
            lock (Sync)
            {
                lastTickNatives = tickNatives;
                tickNatives = new HashSet<string>();
                LastFrameText = frameText;
                frameText = new List<string>();
                LastTextPoolDraws = TextPoolDraws;
                TextPoolDraws = 0;
            }
            foreach (Entity e in Entities)
                e.velocity = e.velocity.Length() < 0.1f ? Vector3.Zero : e.velocity * 0.9f;
        }

        internal static Entity Find(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);
    }
}
