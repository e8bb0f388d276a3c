/*
 * Weapon upgrade type that holds a chance value, defaulting to 100.
 */
using UnityEngine;
public class ArmorPiercing : WeaponUpgradeType
{
    public int chance = 100;
}
