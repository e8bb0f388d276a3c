/*
 * Makes sprite eyes blink on a timer. Start keeps each eye's current sprite as its open sprite.
 * CloseLid and OpenLid then schedule each other through Invoke, with random delays between the x
 * and y of TimeClosed and TimeOpen. If the array, an entry or a renderer is missing, a warning and
 * an error report are sent and no blinking is scheduled.
 */
using System;
using System.Linq;
using UnityEngine;


public class EyeLidCloser : MonoBehaviour
{
    public Vector2 TimeOpen = new Vector2(2f, 4f);
    public Vector2 TimeClosed = new Vector2(0.1f, 0.2f);
    public EyeLidCloser.EyeLidHandle[] Eyes;
    private bool isOpen = true;
    
    private void Start()
    {
        if (this.Eyes == null || this.Eyes.Any(x => x == null || x.EyeRenderer == null))
        {
            Debug.LogWarning("EyeLidCloser has empty objects for eyes " + this.transform.GetPath());
            ParseHandle.SendError("EyeLidCloser : " + this.transform.GetPath());
        }
        else
        {
            foreach (EyeLidCloser.EyeLidHandle eye in this.Eyes)
                eye.OpenSprite = eye.EyeRenderer.sprite;
            this.Invoke("CloseLid", UnityEngine.Random.Range(this.TimeOpen.x, this.TimeOpen.y));
        }
    }

    private void CloseLid()
    {
        this.isOpen = false;
        foreach (EyeLidCloser.EyeLidHandle eye in this.Eyes)
            eye.EyeRenderer.sprite = eye.CloseSprite;
        this.Invoke("OpenLid", UnityEngine.Random.Range(this.TimeClosed.x, this.TimeClosed.y));
    }

    private void OpenLid()
    {
        this.isOpen = true;
        foreach (EyeLidCloser.EyeLidHandle eye in this.Eyes)
            eye.EyeRenderer.sprite = eye.OpenSprite;
        this.Invoke("CloseLid", UnityEngine.Random.Range(this.TimeOpen.x, this.TimeOpen.y));
    }

    /// <summary>
    /// Only swaps the sprites back; isOpen stays false, and the pending OpenLid still runs later,
    /// sets it and schedules the next close.
    /// </summary>
    public void ForceOpen()
    {
        if (this.isOpen)
            return;
        foreach (EyeLidCloser.EyeLidHandle eye in this.Eyes)
            eye.EyeRenderer.sprite = eye.OpenSprite;
    }

    [Serializable]
    public class EyeLidHandle
    {
        public SpriteRenderer EyeRenderer;
        public Sprite CloseSprite;

        /// <summary>
        /// Filled in Start from the renderer's sprite rather than set in the inspector.
        /// </summary>
        public Sprite OpenSprite { get; set; }
    }
}
