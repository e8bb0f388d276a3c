using System;
using UnityEngine;

/// <summary>
/// A buff, debuff or combo as ConditionManager lists it: what it does (Amonth), how long it lasts
/// (Duration rounds), how a second application stacks and when it acts and counts down.
/// </summary>
[Serializable]
public class Condition
{
    public ConditionType Type;
    public bool IsBuff;
    public bool IsCombo;
    public int Amonth;
    public int Duration = 1;
    public ConditionStackType StackType;
    public ConditionReduceTime ReduceMoment;
    public ConditionExecuteMoment ExecutionMoment;
    public string ToolTip;
    public Sprite Icon;
    public Transform FXForConditionStay;
}
