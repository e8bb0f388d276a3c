/*
 * A TeleportEffect subtype that adds only an empty constructor.
 */
using UnityEngine;
public class LeapEffect : TeleportEffect
{
    public LeapEffect()
    {

    }
}
