/// <summary>
/// Weapon upgrade type carrying an array of effects, with no behaviour here.
/// </summary>
public class AddEffectsOnMiss : WeaponUpgradeType {
    public EffectBase[] Effects;
}
