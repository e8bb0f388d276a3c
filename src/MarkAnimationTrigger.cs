using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks the moments of a power's animation (cast, steps, hit) with their times, so an FX can be
/// lined up with them; ClearMark starts a new list when the power ends.
/// </summary>
public class MarkAnimationTrigger : Singleton<MarkAnimationTrigger>
{
    public List<string> Marks = new List<string>();

    public void AddMark(string mark)
    {
        Marks.Add(mark + " " + Time.time);
    }

    public void MarkCastFX(string powerName)
    {
        AddMark("Cast " + powerName);
    }

    public void MarkHitFX(string powerName)
    {
        AddMark("Hit " + powerName);
    }

    public void ClearMark()
    {
        Marks.Clear();
    }
}
