/// <summary>
/// An effect that moves someone; AfterMoveEffects are applied once the move is done.
/// </summary>
public abstract class MovementEffectBase : EffectBase
{
    public EffectBase[] AfterMoveEffects = new EffectBase[0];
}
