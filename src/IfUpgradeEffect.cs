/// <summary>
/// Effect pairing an upgrade number with nested effects, empty by default.
/// </summary>
public class IfUpgradeEffect : EffectBase {
    public int UpgradeNo;
    public EffectBase[] Effects = new EffectBase[0];
}
