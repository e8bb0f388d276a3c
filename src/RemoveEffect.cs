/// <summary>
/// Removes every stack of one condition.
/// </summary>
public class RemoveEffect : EffectBase
{
    public ConditionType ConditionType;
}
