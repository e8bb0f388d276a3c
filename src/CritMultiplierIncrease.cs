/*
 * Weapon upgrade type that holds a crit multiplier, defaulting to 1.5.
 */
using UnityEngine;
public class CritMultiplierIncrease : WeaponUpgradeType
{
    public float CritMultiplier = 1.5f;
}
