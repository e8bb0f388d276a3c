/// <summary>
/// Pushes the target Amonth hexes away from the user.
/// </summary>
public class PushEffect : MovementEffectBase
{
    public int Amonth = 1;
}
