/*
 * Holds inspector-editable settings for an effect with a cast chance: a count (Amonth), whether it
 * targets buffs, and whether to transfer to me.
 */
using FullInspector;

/// <summary>
/// Directly removes debuffs
/// </summary>
public class TransferRandomEffect : EffectBaseWithCastChance
{
    [InspectorTooltip("Number of debuffs to remove")]
    public int Amonth;
    [InspectorComment("Check IsBuff for removing buffs")]
    public bool IsBuff;
    [InspectorComment("Check TransferToMe if you want to steal from the enemy")]
    public bool TransferToMe;
}
