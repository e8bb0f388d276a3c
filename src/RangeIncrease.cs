/// <summary>
/// Weapon upgrade type whose IncreaseBy amount defaults to 2.
/// </summary>
public class RangeIncrease : WeaponUpgradeType {
	public int IncreaseBy = 2;
}
