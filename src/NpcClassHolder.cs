/*
 * Provides two inspector buttons meant to be used in order. GetUnssigned lists each NPCClassType
 * value that lacks a usable prefab in NPCDict, and SaveUnassigned copies the ones given a Prefab
 * back into NPCDict.
 */
using System;
using System.Collections.Generic;
using FullInspector;
using UnityEngine;

public class NpcClassHolder : SingletonWithFullInspector<NpcClassHolder> {
    public Dictionary<NPCClassType,NPCStatHolder> NPCDict;
    
    public Dictionary<NPCClassType, NPCStatHolder> Unssigned;

    public NPCStatHolder DummyNPC;

    [InspectorButton]
    void GetUnssigned()
    {
         Unssigned = new Dictionary<NPCClassType, NPCStatHolder>();
        foreach (var type in Enum.GetValues(typeof (NPCClassType)))
        {
            // Also catches keys that are present but whose Prefab is null, so their entries are
            // later replaced.
            if (!NPCDict.ContainsKey((NPCClassType) type) || NPCDict[((NPCClassType) type)].Prefab == null)
            {
                Unssigned.Add((NPCClassType) type,new NPCStatHolder());
            }
        }
    }
    [InspectorButton]
    void SaveUnassigned()
    {
        foreach (var pair in Unssigned)
        {
            if (pair.Value.Prefab != null)
            {
                NPCDict[pair.Key] = pair.Value;
            }
        }
        // Entries still without a Prefab are dropped here rather than kept.
        Unssigned.Clear();
    }
}
public class NPCStatHolder
{
    public Animator Prefab;
}
