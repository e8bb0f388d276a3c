/*
 * Base for map objects that can carry a quest: a preset encounter plus a marker spawned from a
 * prefab under the object. SetQuest assigns both and tells the map UI, RemoveQuestMark resets
 * them, and LoadEncounterSave restores a quest by encounter name.
 */
using System.Linq;
using UnityEngine;
using FullInspector;

public abstract class QuestableObject : MonoBehaviour
{
    public Transform QuestMarkerPref;
    [HideInInspector]
    public Transform SummonedMarker;
    [HideInInspector]
    public Race QuestRace = Race.Troll;

    public Encounter_Holder PreSetEncounter { get; set; }

    public void SetQuest(Encounter_Holder quest)
    {
        PreSetEncounter = quest;
        CreateMarker();

        Singleton<UIManager>.Instance.MapUI.SetQuestMarker(this);
    }

    public void CreateMarker()
    {
        // An existing marker is reused, so repeated SetQuest calls don't stack markers.
        if (SummonedMarker == null)
        {
            SummonedMarker = QuestMarkerPref.Spawn();
            SummonedMarker.SetParent(transform);
            SummonedMarker.localPosition = Vector3.zero;
        }
    }

    public void RemoveQuestMark()
    {
        QuestRace = Race.Troll;
        PreSetEncounter = null;
        if (SummonedMarker != null)
        {
            Destroy(SummonedMarker.gameObject);
        }
    }

    public void LoadEncounterSave(string EncName)
    {
        if (!string.IsNullOrEmpty(EncName))
        {
            // Searches every category and takes the first encounter with that name; an unknown or
            // empty name leaves the object without a quest.
            var result = EncounterDatabase.EncounterData.SelectMany(x => x.Value).FirstOrDefault(x => x.EncounterName == EncName);
            if (result != null)
            {
                SetQuest(result);
            }
        }
    }
}
