/// <summary>
/// One effect of a power, a trait or an upgrade: plain data, carried out by CharMainHandle.
/// ToSelf sends it to the user instead of the target; otherwise Allience filters the targets.
/// </summary>
public abstract class EffectBase
{
    public PowerAllience Allience;
    public bool ToSelf;
}
