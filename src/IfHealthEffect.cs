/*
 * Effect holding a lower/higher health test, a percentage with upgrade overrides, and nested
 * effects.
 */
using UnityEngine;

public class IfHealthEffect : EffectBase {

    public enum HealthIfType { Lower, Higher };

    public HealthIfType Type;
    public int Percentage;
    public UpgradedPercentage[] UpgradeOptions;
    public EffectBase[] Effects = new EffectBase[0];
}
