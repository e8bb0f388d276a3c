/// <summary>
/// Casts effects only if the entity is of a certain race
/// </summary>
public class IfRaceEffect : EffectBase {
    public Race RaceToHit;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public EffectBase[] Effects = new EffectBase[0];
}
