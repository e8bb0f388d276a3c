/// <summary>
/// Allows you to check a condition before applying an effect. It is usefull for debuffs/buffs like "Doom"/"Leech curse"
/// </summary>
public class IfConditionEffect : EffectBase
{
    public ConditionType Prerequisite; // check this condition, and if it is fulfilled, the effects are executed
    /// <summary>
    /// Starts as an empty array rather than null when nothing is assigned.
    /// </summary>
    public EffectBase[] Effects = new EffectBase[0];
}
