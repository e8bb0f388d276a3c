/*
 * Singleton holding the class stat list and, from Awake on, a dictionary of it keyed by each
 * entry's charClassNew.
 */
using System.Collections.Generic;
using System.Linq;

public class MainClassHolder : SingletonWithFullInspector<MainClassHolder> {
    [FullInspector.InspectorDatabaseEditor]
    public List<CharacterStatHolder> MainClassList;

    [UnityEngine.HideInInspector]
    public Dictionary<AnimatedClassType, CharacterStatHolder> MainClassDict;

    protected override void Awake() {
        base.Awake();
        // ToDictionary throws if two entries share a class, and MainClassDict stays null until
        // Awake has run.
        MainClassDict = MainClassList.ToDictionary(x => x.charClassNew);
    }
}
