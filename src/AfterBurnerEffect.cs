/*
 * Movement effect settings: effect radius, and whether the last hex also gets it.
 */
using UnityEngine;
using FullInspector;
public class AfterBurnerEffect : MovementEffectBase
{
    public EffectRadious AfterBurnRadious=EffectRadious.Adjacent;

    public bool UseTheEffectForLastHex = true;
}
