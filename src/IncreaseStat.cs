/// <summary>
/// Abstract weapon upgrade base carrying an integer IncreaseBy amount.
/// </summary>
public abstract class IncreaseStat : WeaponUpgradeType {
	public int IncreaseBy;
}
