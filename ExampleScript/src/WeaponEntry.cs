/*
 * Plain mutable record describing one weapon's ammunition and equipped state.
 */
using RDR2;

namespace ExampleScript
{
    public class WeaponEntry
    {
        public eWeapon hash;
        public int ammo;
        public int clip;
        public bool equipped;

        /// <summary>
        /// Copies all four arguments straight into the fields without range checks.
        /// </summary>
        public WeaponEntry(eWeapon hash, int ammo, int clip, bool equipped) { this.hash = hash; this.ammo = ammo; this.clip = clip; this.equipped = equipped; }
    }

}
