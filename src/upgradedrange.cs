/// <summary>
/// Plain data pairing an upgrade number with a new range value.
/// </summary>
public class UpgradedRange
{
    public int UpgradeNo;
    public int NewRange;
}
