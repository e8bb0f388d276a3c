/// <summary>
/// The user and the target trade places.
/// </summary>
public class SwapEffect : MovementEffectBase
{
}
