// Stand-in for the game's script host (not the real game): loads the scripts folder into its
// own AppDomain, as the host does, creates each Script there and ticks it 60 times a second;
// lines typed to it become keys, game flags and looks at the stand-in's state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RDR2;
using RDR2.Math;

namespace ScriptHost
{
    public class ScriptDomain : MarshalByRefObject
    {
        private const ulong CutsceneNative = 2321768374031956890ul;
        private readonly List<Script> scripts = new List<Script>();
        private readonly BlockingCollection<Command> commands = new BlockingCollection<Command>();
        private Thread loop;
        private volatile bool running;

        private class Command
        {
            public string Line;
            public string Output;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }

        /// <summary>Starts a host for the game folder: its scripts folder is loaded in a new AppDomain.</summary>
        public static ScriptDomain Start(string gameRoot)
        {
            AppDomain domain = AppDomain.CreateDomain("scripts", null,
                new AppDomainSetup { ApplicationBase = gameRoot, PrivateBinPath = "scripts" });
            var host = (ScriptDomain)domain.CreateInstanceAndUnwrap(
                typeof(ScriptDomain).Assembly.FullName, typeof(ScriptDomain).FullName);
            host.Run(Path.Combine(gameRoot, "scripts"));
            return host;
        }

        public override object InitializeLifetimeService() => null;

        public bool Running => running;

        /// <summary>The scripts' AppDomain, which the host unloads once it has stopped them.</summary>
        public AppDomain Domain => AppDomain.CurrentDomain;

        /// <summary>Quits the scripts if they still run and unloads their AppDomain, as the host does when it stops.</summary>
        public static void Stop(ScriptDomain host)
        {
            if (host.Running)
                host.Do("quit");
            // Mono can crash when a domain is unloaded while a socket that its threads are closing
            // (a connect attempt begun on the last ticks) is still being dropped by the I/O thread
            // pool, so those threads are given a moment to end first.
            Thread.Sleep(500);
            AppDomain.Unload(host.Domain);
        }

        public int OutputCount => Host.OutputCount;

        public string[] OutputFrom(int index) => Host.OutputFrom(index);

        private void Run(string scriptsDir)
        {
            AddStartingWorld();
            foreach (string file in Directory.GetFiles(scriptsDir, "*.dll"))
            {
                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    try
                    {
                        scripts.Add((Script)Activator.CreateInstance(type));
                        Host.Print("script loaded: " + type.FullName);
                    }
                    catch (Exception ex)
                    {
                        Host.Print("script failed to load: " + type.FullName + ": " + ex.InnerException?.Message);
                    }
                }
            }

            running = true;
            loop = new Thread(Loop) { IsBackground = true, Name = "ScriptHost-Tick" };
            loop.Start();
        }

        /// <summary>Runs one command line between two ticks and returns what it printed.</summary>
        public string Do(string line)
        {
            var command = new Command { Line = line };
            commands.Add(command);
            if (!command.Done.Wait(30000))
                return "(no answer: the tick loop is busy)";
            return command.Output;
        }

        /// <summary>
        /// Ticks on its own thread, paced by the stopwatch to 60 a second, where the game's host
        /// ticks scripts once per rendered frame at whatever rate the game runs.
        /// </summary>
        private void Loop()
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (long tick = 1; running; tick++)
            {
                while (running && commands.TryTake(out Command command))
                {
                    int from = Host.OutputCount;
                    Execute(command.Line.Trim());
                    command.Output = string.Join(Environment.NewLine, Host.OutputFrom(from));
                    command.Done.Set();
                }
                if (!running)
                    break;

                Host.GameTime = (int)clock.ElapsedMilliseconds;
                foreach (Script script in scripts)
                {
                    try
                    {
                        script.RaiseTick();
                    }
                    catch (Exception ex)
                    {
                        Host.Print("script error: " + ex.Message);
                    }
                }
                Host.EndTick();

                long wait = tick * 1000 / 60 - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }

            foreach (Command left in commands.ToArray())
                left.Done.Set();
        }

        private void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;

            Ped player = Game.Player.Character;
            switch (words[0].ToLowerInvariant())
            {
                case "set" when words.Length == 3:
                    SetFlag(words[1].ToLowerInvariant(), words[2].ToLowerInvariant() == "on");
                    break;
                case "vehicle":
                    Vehicle vehicle = World.GetAllVehicles().Where(v => !v.IsDead)
                        .OrderBy(v => v.Position.DistanceTo(player.Position)).FirstOrDefault();
                    player.mount = null;
                    player.vehicle = vehicle;
                    Host.Print(vehicle != null ? "player in " + vehicle : "no vehicle in the world");
                    break;
                case "mount":
                    Ped mount = World.GetAllPeds().Where(p => !p.IsPlayer && !p.IsDead)
                        .OrderBy(p => p.Position.DistanceTo(player.Position)).FirstOrDefault();
                    player.vehicle = null;
                    player.mount = mount;
                    if (mount != null)
                        mount.human = false;
                    Host.Print(mount != null ? "player on " + mount : "no ped in the world");
                    break;
                case "foot":
                    player.position = player.Position;
                    player.vehicle = null;
                    player.mount = null;
                    Host.Print("player on foot");
                    break;
                case "answer" when words.Length >= 2 && ulong.TryParse(words[1], out ulong hash):
                    if (words.Length > 2 && double.TryParse(words[2], out double value))
                        Host.Answers[hash] = value;
                    else
                        Host.Answers.Remove(hash);
                    Host.Print("native " + hash + " answers " + (Host.Answers.ContainsKey(hash) ? Host.Answers[hash].ToString() : "the default"));
                    break;
                case "state":
                    PrintState();
                    break;
                case "frame":
                    foreach (string text in Host.LastFrameText)
                        Host.Print("drawn: " + text);
                    Host.Print("text-pool draws: " + Host.LastTextPoolDraws);
                    break;
                case "quit":
                    foreach (Script script in scripts)
                        script.RaiseAborted();
                    running = false;
                    Host.Print("host stopped");
                    break;
                default:
                    if (words.Length == 1 && Enum.TryParse(words[0], true, out Keys key))
                    {
                        Host.Print("key " + key);
                        foreach (Script script in scripts)
                            script.RaiseKeyDown(key);
                    }
                    else
                    {
                        Host.Print("commands: F8 | F9 | F10 | set paused|loading|mission|cutscene|dead|arrested|control on|off | " +
                            "vehicle | mount | foot | answer HASH [VALUE] | state | frame | quit");
                    }
                    break;
            }
        }

        private static void SetFlag(string flag, bool on)
        {
            switch (flag)
            {
                case "paused": Host.Paused = on; break;
                case "loading": Host.Loading = on; break;
                case "mission": Host.InMission = on; break;
                case "arrested": Host.Arrested = on; break;
                case "control": Host.ControlOn = on; break;
                case "cutscene":
                    if (on)
                        Host.Answers[CutsceneNative] = 1;
                    else
                        Host.Answers.Remove(CutsceneNative);
                    break;
                case "dead":
                    Game.Player.Character.Health = on ? 0 : Game.Player.Character.MaxHealth;
                    break;
                default:
                    Host.Print("unknown flag " + flag);
                    return;
            }
            Host.Print(flag + " " + (on ? "on" : "off"));
        }

        private static void PrintState()
        {
            Player player = Game.Player;
            Ped ped = player.Character;
            Host.Print("player: " + ped + "/" + ped.MaxHealth + " money " + player.Money + " invincible " + player.Invincible +
                " frozen " + ped.frozen + " velocity " + ped.Velocity + " vehicle " + (ped.CurrentVehicle?.Handle.ToString() ?? "none") +
                " mount " + (ped.CurrentMount?.Handle.ToString() ?? "none"));
            foreach (Weapon weapon in ped.Weapons.All)
                Host.Print("weapon: " + weapon + (weapon == ped.Weapons.Current ? " (current)" : ""));
            Host.Print("flags: paused " + Host.Paused + " loading " + Host.Loading + " mission " + Host.InMission +
                " cutscene " + Host.Answers.ContainsKey(CutsceneNative) + " arrested " + Host.Arrested + " control " + Host.ControlOn +
                " gameTime " + Host.GameTime);
            foreach (Entity entity in Host.Entities.Where(e => e != ped))
                Host.Print("world: " + entity + " velocity " + entity.Velocity);
        }

        /// <summary>A few townsfolk and two wagons near the player, so the effects on others have someone to act on.</summary>
        private static void AddStartingWorld()
        {
            Vector3 at = Game.Player.Character.Position;
            World.CreatePed((PedHash)2555706118u, at + new Vector3(6f, 0f, 0f), 0f);
            World.CreatePed((PedHash)785262586u, at + new Vector3(0f, 9f, 0f), 90f);
            World.CreatePed((PedHash)1778509231u, at + new Vector3(-12f, 0f, 0f), 180f);
            World.CreateVehicle((VehicleHash)3015988546u, at + new Vector3(0f, -8f, 0f), 0f);
            World.CreateVehicle((VehicleHash)3194579596u, at + new Vector3(14f, 0f, 0f), 0f);
        }
    }
}
