/// <summary>
/// Heals Amonth health.
/// </summary>
public class HealEffect : EffectBase
{
    public int Amonth;
}
