using System;
using UnityEngine;

/// <summary>
/// A condition at work on one character: its rounds left, who cast it (its CastedConditions list
/// holds the pair) and the FX shown while it stays.
/// </summary>
public class ConditionCoolDownPair
{
    public Condition ConditionApplied;
    public CharMainHandle Target;
    public CharMainHandle Caster;
    public int RoundsRemaining;
    /// <summary>
    /// Absorb counts the damage it has taken here.
    /// </summary>
    public int OtherCounter;
    public Transform FXCasted;

    /// <summary>
    /// A new application by the character whose turn it is, for the condition's full duration.
    /// </summary>
    public ConditionCoolDownPair(Condition condition, CharMainHandle target)
    {
        ConditionApplied = condition;
        Target = target;
        Caster = TurnManager.CurrentPlayer;
        RoundsRemaining = condition.Duration;
    }

    /// <summary>
    /// Restores a saved pair; the characters are found by their index among all characters of the
    /// battle, the dead included.
    /// </summary>
    public ConditionCoolDownPair(ConditionSave save)
    {
        var all = Singleton<SaveGameManager>.Instance.AllCharactersWithDead;
        ConditionApplied = ConditionManager.GetConditionByType(save.Type);
        Target = all[save.Target];
        Caster = all[save.Caster];
        RoundsRemaining = save.RoundsRemaining;
        OtherCounter = save.OtherCounter;
    }

    public ConditionSave GetSave()
    {
        var save = new ConditionSave();
        save.Type = ConditionApplied.Type;
        save.Target = Target.GetIndex();
        save.Caster = (Caster != null ? Caster : Target).GetIndex();
        save.RoundsRemaining = RoundsRemaining;
        save.OtherCounter = OtherCounter;
        return save;
    }

    /// <summary>
    /// Ends the condition on its target.
    /// </summary>
    public void Remove()
    {
        Target.RemoveCondition(this);
    }

    [Serializable]
    public class ConditionSave
    {
        public ConditionType Type;
        public int Target;
        public int Caster;
        public int RoundsRemaining;
        public int OtherCounter;
    }
}
