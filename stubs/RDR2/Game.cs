// Stand-in for the game host's script API (not the real one): scripts, the game's flags, the
// world and the player, held as plain state in Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RDR2.Math;

namespace RDR2
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// Wait blocks the calling thread with Thread.Sleep, where the game's Wait yields so that
        /// frames run in the meantime.
        /// </summary>
        public static void Wait(int ms) => Thread.Sleep(ms);

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);

        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);

        internal void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
    }

    public static class Game
    {
        public static Player Player => Host.Player;
        public static bool InMission => Host.InMission;
        public static bool IsMissionActive => Host.InMission;
        public static bool IsPaused => Host.Paused;
        public static bool IsLoading => Host.Loading;
        public static int GameTime => Host.GameTime;
        /// <summary>The host ticks 60 times a second.</summary>
        public static float FPS => 60f;
        public static GlobalCollection Globals { get; } = new GlobalCollection();
    }

    public static class World
    {
        public static uint AddRelationshipGroup(string name)
        {
            Host.Print("relationship group " + name + " = " + Host.NextRelationshipGroup);
            return Host.NextRelationshipGroup++;
        }

        /// <summary>Vehicles within the radius (at least 1) are destroyed.</summary>
        public static void AddExplosion(Vector3 position, int type, float radius, float cameraShake)
        {
            Host.Print("explosion type " + type + " at " + position + " radius " + radius);
            foreach (Vehicle v in GetAllVehicles())
            {
                if (v.Position.DistanceTo(position) <= System.Math.Max(radius, 1f))
                    v.destroyed = true;
            }
        }

        public static Ped[] GetAllPeds() => Host.Entities.OfType<Ped>().ToArray();

        public static Vehicle[] GetAllVehicles() => Host.Entities.OfType<Vehicle>().ToArray();

        public static Ped CreatePed(PedHash model, Vector3 position, float heading) =>
            Add(new Ped(model, position, heading));

        public static Vehicle CreateVehicle(VehicleHash model, Vector3 position, float heading) =>
            Add(new Vehicle(model, position, heading));

        private static T Add<T>(T entity) where T : Entity
        {
            Host.Entities.Add(entity);
            Host.Print("created " + entity);
            return entity;
        }
    }

    public class Player
    {
        private readonly Ped character = new Ped((PedHash)225514697u, new Vector3(-300f, 800f, 119f), 0f);

        internal Player()
        {
            Host.Entities.Add(character);
            character.Weapons.Give((uint)eWeapon.Revolver, 50);
            character.Weapons.Current.AmmoInClip = 6;
        }

        public Ped Character => character;
        public int Handle => 0;
        public bool IsControlOn => Host.ControlOn;
        public bool IsDead => character.IsDead;
        public int Money { get; set; } = 50000;
        public bool Invincible { get; set; }

        public void DisableFiringThisFrame(bool disable) => Host.Native("DISABLE_FIRING_THIS_FRAME", disable);

        public void SetSuperJumpThisFrame() => Host.Native("SET_SUPER_JUMP_THIS_FRAME");

        public static explicit operator int(Player player) => player.Handle;

        public override string ToString() => "player " + Handle;
    }

    public class GlobalCollection
    {
        private readonly Dictionary<int, Global> globals = new Dictionary<int, Global>();

        public Global this[int index]
        {
            get
            {
                if (!globals.TryGetValue(index, out Global global))
                    globals[index] = global = new Global(index);
                return global;
            }
        }
    }

    /// <summary>One script global: 64 words of real memory, since the mod writes through its address.</summary>
    public unsafe class Global
    {
        private readonly int index;
        private readonly ulong* address;

        internal Global(int index)
        {
            this.index = index;
            address = (ulong*)Marshal.AllocHGlobal(64 * sizeof(ulong));
            for (int i = 0; i < 64; i++)
                address[i] = 0;
        }

        public ulong* MemoryAddress => address;

        public void SetInt(int value)
        {
            *(int*)address = value;
            Host.Print("global " + index + " = " + value);
        }
    }
}
