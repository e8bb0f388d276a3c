/*
 * Shows a random loading tooltip's English text in label, swapping it every four seconds.
 */
using UnityEngine;
using System.Collections;
using Google2u;

public class RandomToolTipGiver : MonoBehaviour {

    public UILabel label;

    IEnumerator Start () {
        while (true)
        {

            label.text = LoadingTooltips.Instance.Rows.RandomItem()._English;

            yield return new WaitForSeconds(4);
        }
    }
}
