// Stand-in for the game host's entity API (not the real one): peds, vehicles, weapons and
// models as plain state, kept in Host.Entities while they exist.
using System.Collections.Generic;
using RDR2.Math;

namespace RDR2
{
    public enum eWeapon : uint
    {
        Hatchet = 165751297u,
        Pistol = 2239809086u,
        Revolver = 2075992054u,
        Repeater = 2823250668u,
        Shotgun = 1845102363u,
        SniperRifle = 1402226560u,
        Rifle = 1999408598u,
        Dynamite = 2790107742u,
        Unarmed = 2725352035u
    }

    /// <summary>
    /// This enum declares no members here, unlike the host's enum, which names the game's ped
    /// models, so every model here is a cast number.
    /// </summary>
    public enum PedHash : uint
    {
    }

    public enum VehicleHash : uint
    {
    }

    public enum eAmmoType : uint
    {
        AmmoPistol = 1,
        AmmoPistolNew,
        AmmoRepeater,
        AmmoRevolver,
        AmmoRevolver_Cursed,
        AmmoRifle,
        Ammo303
    }

    public enum eEnterExitVehicleFlags
    {
        None = 0,
        JumpOut = 1
    }

    public enum ePedScriptConfigFlags
    {
        PCF_IsDrunk
    }

    public enum BoneID
    {
        HEAD
    }

    public class Model
    {
        public Model(PedHash hash)
        {
            Hash = (int)(uint)hash;
        }

        public static implicit operator Model(PedHash hash) => new Model(hash);

        public int Hash { get; }

        /// <summary>
        /// IsLoaded is always true here, so nothing waits for streaming. In the game, a model reads
        /// as loaded only after it has been requested and streamed in.
        /// </summary>
        public bool IsLoaded => true;

        public override string ToString() => ((uint)Hash).ToString();
    }

    public abstract class Entity
    {
        internal Vector3 position;
        internal Vector3 velocity;
        internal bool frozen;

        protected Entity(Vector3 position)
        {
            this.position = position;
            Handle = Host.NextHandle++;
        }

        public int Handle { get; }

        public bool Exists() => Host.Entities.Contains(this);

        public virtual Vector3 Position
        {
            get => position;
            set => position = value;
        }

        public Vector3 Velocity => velocity;

        /// <summary>A frozen entity does not move.</summary>
        public void ApplyForce(Vector3 force)
        {
            if (!frozen)
                velocity = velocity + force;
            Host.Print("force " + force + " on " + this);
        }

        public void Delete()
        {
            Host.Entities.Remove(this);
            Host.Print("deleted " + this);
        }
    }

    public class Ped : Entity
    {
        internal Vehicle vehicle;
        internal Ped mount;
        internal bool human = true;

        internal Ped(PedHash model, Vector3 position, float heading) : base(position)
        {
            Model = model;
            Heading = heading;
            Health = MaxHealth;
            Task = new PedTasks(this);
            Weapons = new PedWeapons();
        }

        /// <summary>A ped in a vehicle or on a mount is where that is.</summary>
        public override Vector3 Position
        {
            get => vehicle?.Position ?? mount?.Position ?? position;
            set => position = value;
        }

        public Vector3 ForwardVector
        {
            get
            {
                double radians = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public float Heading { get; internal set; }
        public bool IsDead => Health <= 0;
        /// <summary>
        /// MaxHealth is fixed at 200, and IsOnScreen, IsOccluded and IsGettingIntoAVehicle give
        /// fixed answers here. The game reports each of these for every ped as it stands.
        /// </summary>
        public int MaxHealth => 200;
        public Model Model { get; internal set; }
        public bool IsOnScreen => true;
        public bool IsOccluded => false;
        public Vehicle CurrentVehicle => vehicle;
        public Ped CurrentMount => mount;
        public bool IsOnMount => mount != null;
        public bool IsInVehicle => vehicle != null;
        public bool IsGettingIntoAVehicle => false;
        public bool IsPlayer => this == Host.Player.Character;
        public bool IsHuman => human;
        public PedTasks Task { get; }
        public PedWeapons Weapons { get; }
        public int Health { get; set; }
        public uint RelationshipGroup { get; set; }

        /// <summary>The player takes no damage while invincible; health stops at 0.</summary>
        public void ApplyDamage(int amount)
        {
            if (IsPlayer && Host.Player.Invincible)
                return;
            Health = System.Math.Max(0, Health - amount);
            Host.Print("damage " + amount + " to " + this);
        }

        /// <summary>
        /// The bone asked for is ignored: this gives a point 0.7 above Position, where the game
        /// gives that bone's own place.
        /// </summary>
        public Vector3 GetBoneCoord(BoneID bone) => Position + new Vector3(0f, 0f, 0.7f);

        public void SetConfigFlag(ePedScriptConfigFlags flag, bool value) => Host.Native("SetConfigFlag", Handle, flag, value);

        public override string ToString() => "ped " + Handle + " model " + Model + " at " + Position + " health " + Health;
    }

    public class Vehicle : Entity
    {
        internal bool destroyed;
        private readonly VehicleHash model;

        internal Vehicle(VehicleHash model, Vector3 position, float heading) : base(position)
        {
            this.model = model;
        }

        public bool IsDead => destroyed;
        public bool IsDriveable => !destroyed;

        public void Repair()
        {
            destroyed = false;
            Host.Print("repaired " + this);
        }

        public void PlaceOnGround() => Host.Print("placed on ground: " + this);

        public override string ToString() => "vehicle " + Handle + " model " + (uint)model + " at " + Position + (destroyed ? " destroyed" : "");
    }

    public class PedTasks
    {
        private readonly Ped ped;

        internal PedTasks(Ped ped)
        {
            this.ped = ped;
        }

        /// <summary>
        /// These tasks only print, or move the ped at once. In the game a task plays out over
        /// frames, so a ped leaving a vehicle or dismounting is out of it only later.
        /// </summary>
        public void WanderAround() => Host.Print("task wander: " + ped.Handle);

        public void LeaveVehicle(Vehicle vehicle, eEnterExitVehicleFlags flags)
        {
            ped.position = vehicle.Position + new Vector3(2f, 0f, 0f);
            ped.vehicle = null;
            Host.Print("task leave vehicle " + vehicle.Handle + " (" + flags + "): " + ped.Handle);
        }

        public void DismountAnimal(eEnterExitVehicleFlags flags)
        {
            ped.position = ped.Position + new Vector3(1f, 0f, 0f);
            ped.mount = null;
            Host.Print("task dismount (" + flags + "): " + ped.Handle);
        }

        public void ClearTasks(bool immediately) => Host.Print("task clear: " + ped.Handle);

        public void Combat(Ped target, int duration) => Host.Print("task combat " + target.Handle + " for " + duration + ": " + ped.Handle);
    }

    public class PedWeapons
    {
        private readonly Dictionary<uint, Weapon> held = new Dictionary<uint, Weapon>();

        public Weapon Current { get; private set; }

        public bool HasWeapon(uint hash) => held.ContainsKey(hash);

        /// <summary>Adds the ammo to a weapon already held; a new weapon is equipped when none is.</summary>
        public void Give(uint hash, int ammo)
        {
            if (!held.TryGetValue(hash, out Weapon weapon))
                held[hash] = weapon = new Weapon((eWeapon)hash);
            weapon.Ammo += ammo;
            if (Current == null)
                Current = weapon;
            Host.Print("weapon given: " + weapon);
        }

        public void Remove(Weapon weapon)
        {
            held.Remove((uint)weapon.Hash);
            if (Current == weapon)
                Current = null;
            Host.Print("weapon removed: " + weapon);
        }

        public Weapon this[uint hash] => held.TryGetValue(hash, out Weapon weapon) ? weapon : null;

        internal IEnumerable<Weapon> All => held.Values;
    }

    public class Weapon
    {
        internal Weapon(eWeapon hash)
        {
            Hash = hash;
        }

        public eWeapon Hash { get; }

        /// <summary>Weapons that take none of the listed ammo types give 0.</summary>
        public eAmmoType CurrentAmmoType
        {
            get
            {
                switch (Hash)
                {
                    case eWeapon.Pistol: return eAmmoType.AmmoPistol;
                    case eWeapon.Revolver: return eAmmoType.AmmoRevolver;
                    case eWeapon.Repeater: return eAmmoType.AmmoRepeater;
                    case eWeapon.Rifle: return eAmmoType.AmmoRifle;
                    case eWeapon.SniperRifle: return eAmmoType.Ammo303;
                    default: return 0;
                }
            }
        }

        public int Ammo { get; set; }
        public int AmmoInClip { get; set; }

        public override string ToString() => Hash + " ammo " + Ammo + " clip " + AmmoInClip;
    }
}
