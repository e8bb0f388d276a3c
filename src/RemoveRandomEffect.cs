/// <summary>
/// Removes Amonth random debuffs, or buffs when IsBuff is set, at the effect's cast chance.
/// </summary>
public class RemoveRandomEffect : EffectBaseWithCastChance
{
    public int Amonth = 1;
    public bool IsBuff;
}
