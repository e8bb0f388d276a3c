/// <summary>
/// One change a weapon upgrade makes; the kinds (IncreaseStat, RangeIncrease, AddEffectsOnHit,
/// ...) are read by CharMainHandle.GetActiveUpgrade.
/// </summary>
public abstract class WeaponUpgradeType
{
}
