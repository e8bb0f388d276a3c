/// <summary>
/// The user moves to the target hex when the hit lands.
/// </summary>
public class TeleportEffect : MovementEffectBase
{
}
