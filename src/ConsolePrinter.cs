/*
 * Singleton component exposing a UI Text box and a static text-adding entry point.
 */
using UnityEngine;
using UnityEngine.UI;

public class ConsolePrinter : Singleton<ConsolePrinter> 
{
    public Text TextBox;

    public static void AddText(string text)
    {
    }
}
