/// <summary>
/// Applies StackCount stacks of a condition, at the effect's cast chance.
/// </summary>
public class ApplyEffect : EffectBaseWithCastChance
{
    public ConditionType ConditionType;
    public int StackCount = 1;
}
