/*
 * Shows a scrolling credits panel and closes it once the content has scrolled far enough or Escape
 * or Space is pressed, then runs the callback given to ShowCredits exactly once.
 */
using System;
using UnityEngine;

public class CreditsHandle : MonoBehaviour {

    public RectTransform ContentRoot;
    private Action cb;

    public void ShowCredits(Action callback)
    {
        cb = callback;
        ContentRoot.anchoredPosition = new Vector2(0, 0);
        ContentRoot.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (ContentRoot.anchoredPosition.y >= 34700
            || Input.GetKeyDown(KeyCode.Escape)
            || Input.GetKeyDown(KeyCode.Space))
        {
            Close();
        }
    }

    private void Close()
    {
        ContentRoot.anchoredPosition = new Vector2(0, 0);
        gameObject.SetActive(false);
       
        if(cb != null)
            cb();
        // Cleared after the call so a later Close does not run the old callback again.
        cb = null;
    }
}
