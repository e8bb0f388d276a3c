using System;

/// <summary>
/// An upgrade that can be put on a weapon: a head or hilt of that weapon, or an enchantment, gem
/// or rune for any weapon (Type). Index numbers the options of one type; Key is the reward key
/// that put it on the weapon.
/// </summary>
[Serializable]
public class WeaponUpgradeOption
{
    public string Key;
    public string Type;
    public int Index;
    public string Name;
    public string ToolTip;
    public WeaponUpgradeType[] Upgrades = new WeaponUpgradeType[0];
}
