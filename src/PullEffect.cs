/// <summary>
/// Pulls the target Amonth hexes toward the user.
/// </summary>
public class PullEffect : MovementEffectBase
{
    public int Amonth = 1;
}
