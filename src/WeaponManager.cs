using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The weapons of each hero class, the first one being the class's starting weapon, and the
/// enchantments, gems and runes any weapon can take. A character holds its class's weapon object
/// itself, so the upgrades put on it stay with it.
/// </summary>
public class WeaponManager : SingletonWithFullInspector<WeaponManager>
{
    public Dictionary<AnimatedClassType, Weapon[]> ClassWeapons = new Dictionary<AnimatedClassType, Weapon[]>();

    public WeaponUpgradeOption[] EnchantmentList = new WeaponUpgradeOption[0];
    public WeaponUpgradeOption[] GemList = new WeaponUpgradeOption[0];
    public WeaponUpgradeOption[] RuneList = new WeaponUpgradeOption[0];

    public Weapon[] AllWeapons
    {
        get { return ClassWeapons.Values.SelectMany(x => x).ToArray(); }
    }

    public Weapon[] GetWeaponListForClass(AnimatedClassType type)
    {
        return ClassWeapons.GetOrDefault(type) ?? new Weapon[0];
    }

    /// <summary>
    /// The class's weapon at that index, or its first weapon when the index is out of range.
    /// </summary>
    public Weapon GetWeaponForClass(AnimatedClassType type, int index)
    {
        var weapons = GetWeaponListForClass(type);
        return index >= 0 && index < weapons.Length ? weapons[index] : weapons.FirstOrDefault();
    }

    [Serializable]
    public class Weapon
    {
        public string ID;
        public string WeaponName;
        public Sprite WeaponIcon;
        public Transform WeaponPrefFront;
        public Transform WeaponPrefBack;
        public Power[] AttackPowers = new Power[0];
        public WeaponUpgradeOption[] HeadUpgrades = new WeaponUpgradeOption[0];
        public WeaponUpgradeOption[] HiltUpgrades = new WeaponUpgradeOption[0];
        public List<WeaponUpgradeOption> CurrentActiveUpgrades = new List<WeaponUpgradeOption>();

        /// <summary>
        /// The option of the given type ("Head", "Hilt", "Enchantment", "Gem" or "Rune") with the
        /// given index that this weapon, held by owner, can take, or null.
        /// </summary>
        public WeaponUpgradeOption GetUpgrade(string type, int index, CharMainHandle owner)
        {
            var manager = SingletonWithFullInspector<WeaponManager>.Instance;
            return HeadUpgrades.Concat(HiltUpgrades)
                .Concat(manager.EnchantmentList).Concat(manager.GemList).Concat(manager.RuneList)
                .FirstOrDefault(x => x.Type == type && x.Index == index);
        }
    }
}
