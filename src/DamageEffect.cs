/// <summary>
/// Deals Amonth damage; HitEffects follow a hit, CriticalEffects a critical hit.
/// </summary>
public class DamageEffect : EffectBase
{
    public int Amonth;
    public EffectBase[] HitEffects = new EffectBase[0];
    public EffectBase[] CriticalEffects = new EffectBase[0];
}
