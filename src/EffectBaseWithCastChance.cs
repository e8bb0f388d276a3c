/*
 * Abstract effect base adding a cast chance, default 100, and serializable per-upgrade percentage
 * overrides.
 */
using UnityEngine;

public abstract class EffectBaseWithCastChance : EffectBase {
    public int CastChance = 100;
    public UpgradedPercentage[] UpgradeOptions;
}

[System.Serializable]
public class UpgradedPercentage {
    public int UpgradeNo;
    public int NewPercentage;
}
