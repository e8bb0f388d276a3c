/*
 * Singleton holding enemy stat entries, edited as a list in the inspector and indexed by class
 * type into a dictionary at Awake.
 */
using System.Collections.Generic;
using System.Linq;
using FullInspector;
using UnityEngine;

public class EnemyClassHolder : SingletonWithFullInspector<EnemyClassHolder>
{
    [HideInInspector]
    public Dictionary<AnimatedClassType, CharacterStatHolder> EnemyClassDict;

    [InspectorDatabaseEditor]
    public List<CharacterStatHolder> EnemyClassList;

    [InspectorButton]
    void CheckDublicate()
    {
        foreach (var item in EnemyClassList)
        {
            // Counts each entry's type against the whole list, so a duplicated type is logged once
            // per copy.
            if (EnemyClassList.Count(x => x.charClassNew == item.charClassNew) > 1)
            {
                UnityEngine.Debug.LogError("Too much " + item.charClassNew);
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // ToDictionary throws on a duplicate class type.
        EnemyClassDict = EnemyClassList.ToDictionary(x => x.charClassNew);
    }
}
