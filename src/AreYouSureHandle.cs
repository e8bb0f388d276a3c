using UnityEngine;
using System;

public class AreYouSureHandle : MonoBehaviour
{
    public GameObject YesButton;
    public GameObject NoButton;

    private Action<bool> cb;

    void Start()
    {
        UIEventListener.Get(YesButton.gameObject).onClick += Yes;
        UIEventListener.Get(NoButton.gameObject).onClick += No;
    }
    
	/// <summary>
	/// A second call before an answer replaces the stored callback, and the earlier one is never
	/// called.
	/// </summary>
	public void CheckYesNo(Action<bool> callback)
    {
        cb = callback;
        this.gameObject.SetActive(true);
    }

    /// <summary>
    /// The callback runs before the dialog hides and stays stored after the answer.
    /// </summary>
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
