/*
 * Works as a yes/no dialog: a caller passes a callback and the object is shown, then the Yes or No
 * button calls it with true or false and hides the object again.
 */
using UnityEngine;
using System;

public class AreYouSureHandle : MonoBehaviour
{
    public GameObject YesButton;
    public GameObject NoButton;
    public UILabel QuestionLabel;

    /// <summary>
    /// Only the latest callback is kept, so a second CheckYesNo before an answer replaces the first
    /// one.
    /// </summary>
    private Action<bool> cb;

    void Start()
    {
        UIEventListener.Get(YesButton.gameObject).onClick += Yes;
        UIEventListener.Get(NoButton.gameObject).onClick += No;
    }
    
	public void CheckYesNo(Action<bool> callback)
    {
        cb = callback;
        this.gameObject.SetActive(true);
    }

    /// <summary>
    /// CheckYesNo with the question shown; a null question asks the plain "Are you sure?".
    /// </summary>
    public void AreYouSure(Action<bool> callback, string question)
    {
        QuestionLabel.text = question ?? "Are you sure?";
        CheckYesNo(callback);
    }

    void Yes(GameObject go)
    {
        if (cb != null)
        {
            cb(true);
        }
        this.gameObject.SetActive(false);
    }

    void No(GameObject go)
    {
        if (cb != null)
        {
            cb(false);
        }
        this.gameObject.SetActive(false);
    }
}
