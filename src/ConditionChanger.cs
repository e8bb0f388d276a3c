/*
 * Serializable pairing of several input conditions with one output condition.
 */
using System;

[System.Serializable]
public class ConditionChanger
{
    public ConditionType[] InputConditions;

    public ConditionType OutputCondition;



}
