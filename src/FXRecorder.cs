/*
 * Plays each effect in FxList one after another, labeling its start and end times and playing a
 * sound whose name matches the prefab. DoNext spawns one effect and, from that effect's end
 * callback, schedules itself again after DelayBetween, so only one effect runs at a time.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class FXRecorder : MonoBehaviour {

    public List<PowerFXHandle> FxList;
    public AudioClip[] sounds;
    public UILabel Label;
    public float StartDelay = 3f, DelayBetween = 2f;
    public bool Loop;
    /// <summary>
    /// Starts at -1 so the first DoNext moves to index 0.
    /// </summary>
    private int current = -1;

    // Use this for initialization
    void Start() {
        Invoke("DoNext", StartDelay);
    }

    void DoNext() {
        current++;
        if (FxList.Count == current) {
            if (Loop)
                current = 0;
            else
                return;
        }
        PowerFXHandle FX = GameObject.Instantiate(FxList[current]);
        Label.text = "开始：" + FX.name.Substring(0, FX.name.Length - 7) + " " + Time.time;
        AudioClip sfx = sounds.FirstOrDefault(x => x.name == FxList[current].name);
        if (sfx != null)
            NGUITools.PlaySound(sfx);
        FX.CastSpell(() => { }, () => {
            Label.text = "结束：" + FX.name.Substring(0, FX.name.Length - 7) + " " + Time.time;
            FX.Recycle();
            Invoke("DoNext", DelayBetween);
        });
    }
}
