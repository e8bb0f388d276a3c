using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The sea map's HUD: a flying "+n" text when the party gains or spends a resource, and an arrow
/// pointing from the player's ship toward each quest on the map until the quest is taken.
/// </summary>
public class MapUIHandle : MonoBehaviour
{
    public UILabel FlyingTextPref;
    public Transform FlyingTextRoot;
    public float FlyingTextRise = 60f;
    public float FlyingTextTime = 1.5f;
    public Transform QuestArrowPref;
    public Transform QuestArrowRoot;

    private readonly Dictionary<QuestableObject, Transform> QuestArrows = new Dictionary<QuestableObject, Transform>();

    public void HaveFlyingText(int amount, ResourceTypes type)
    {
        StartCoroutine(FlyText((amount > 0 ? "+" : string.Empty) + amount + " " + type.ToStringFast()));
    }

    private IEnumerator FlyText(string text)
    {
        UILabel fly = FlyingTextPref.Spawn();
        fly.transform.SetParent(FlyingTextRoot, false);
        fly.text = text;
        iTween.MoveTo(fly.gameObject, iTween.Hash("islocal", true, "y", FlyingTextRise, "time", FlyingTextTime));
        yield return new WaitForSeconds(FlyingTextTime);
        fly.Recycle();
    }

    /// <summary>
    /// One arrow a quest holder, however often its quest is set.
    /// </summary>
    public void SetQuestMarker(QuestableObject quest)
    {
        if (QuestArrows.ContainsKey(quest))
            return;
        Transform arrow = QuestArrowPref.Spawn();
        arrow.SetParent(QuestArrowRoot, false);
        QuestArrows.Add(quest, arrow);
    }

    private void Update()
    {
        Vector3 shipPos = Singleton<PlayerShipHandle>.Instance.transform.position;
        foreach (var quest in QuestArrows.Keys.ToArray())
        {
            // The arrow goes once the quest is taken or its island or ship is gone.
            if (quest == null || quest.PreSetEncounter == null)
            {
                QuestArrows[quest].Recycle();
                QuestArrows.Remove(quest);
                continue;
            }
            Vector3 dir = quest.transform.position - shipPos;
            QuestArrows[quest].localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg);
        }
    }
}
