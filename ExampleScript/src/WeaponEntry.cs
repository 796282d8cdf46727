using RDR2;

namespace ExampleScript
{
    public class WeaponEntry
    {
        /// <summary>
        /// Snapshot of a carried weapon, so equipped state and ammo can be restored afterwards.
        /// </summary>
        public eWeapon hash;
        public int ammo;
        public int clip;
        public bool equipped;

        public WeaponEntry(eWeapon h, int a, int c, bool e) { hash = h; ammo = a; clip = c; equipped = e; }
    }

}
