/// <summary>
/// Weapon upgrade type whose only data is an array of effects.
/// </summary>
public class AddEffectsOnHit : WeaponUpgradeType {
    public EffectBase[] Effects;
}
