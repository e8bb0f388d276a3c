using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A class's data: who it is, its stats, its powers per phase, its looks (one prefab per face) and
/// its starting personas. CharacterManager hands one object out to every character of a class.
/// </summary>
[Serializable]
public class CharacterStatHolder
{
    public AnimatedClassType charClassNew;
    public string ClassAsString;
    public Race race;
    public bool isMale;
    public bool isCompanion;
    public bool IsNPC;
    public bool IsMainCharacter;

    public int Health;
    public int Speed;
    public int Attack;
    public int Defense;
    public int CritChance;
    public int Initiative;

    public Power[] AttackPowers = new Power[0];
    public Power[] MiscPowers = new Power[0];
    public Power[] MovePowers = new Power[0];

    public Sprite Icon;
    public Sprite TopGUIPortrait;
    public Animator[] PrefabList = new Animator[0];
    public ParticleSystem CustomBlood;

    public bool UseOtherClassForStats;
    public AnimatedClassType OtherClassToCopyNew;
    public bool UseCultistFaceSwap;

    public string[] StartingPersonas;
    public Dictionary<Traits, int> TraitList = new Dictionary<Traits, int>();

    /// <summary>
    /// The first face's prefab, or null when the class has none.
    /// </summary>
    public Animator Prefab
    {
        get { return PrefabList != null && PrefabList.Length > 0 ? PrefabList[0] : null; }
    }

    /// <summary>
    /// A copy to change one character's powers without touching the class; the lists themselves
    /// are shared until they are replaced.
    /// </summary>
    public CharacterStatHolder GetClone()
    {
        return (CharacterStatHolder)MemberwiseClone();
    }

    /// <summary>
    /// The powers of the phase the battle is in: move, utility or attack.
    /// </summary>
    public Power[] GetCurrentPowerList()
    {
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement)
        {
            return MovePowers;
        }
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility)
        {
            return MiscPowers;
        }
        return AttackPowers;
    }
}
