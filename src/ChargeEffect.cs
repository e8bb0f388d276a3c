/*
 * Charge movement settings: speed, plus effects shown on the mover and target after charging.
 */
using UnityEngine;
using FullInspector;
using Google2u;
public class ChargeEffect : MovementEffectBase
{
    public int ChargeSpeed = 4;    
    public Power.PowerFXHolder[] FxOnPersonAfterCharge=new Power.PowerFXHolder[0];  
    public Power.PowerFXHolder[] FxOnTargetAfterCharge=new Power.PowerFXHolder[0];

}
