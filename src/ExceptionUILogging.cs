/*
 * Shows error and exception log messages in an on-screen label, one per line and accumulating, and
 * logs the time, current player and phase with each one; any UI state change clears and hides the
 * label.
 */
using UnityEngine;

public class ExceptionUILogging : MonoBehaviour {

    public UILabel ExceptionLabel;

    void Start() {
        Application.logMessageReceived += HandleException;
        UIManager.UIChanged += HandleUIChanged;
    }

    /// <summary>
    /// Unsubscribes from both static events so they stop calling into a destroyed object.
    /// </summary>
    void OnDestroy() {
        Application.logMessageReceived -= HandleException;
        UIManager.UIChanged -= HandleUIChanged;
    }

    void HandleUIChanged(UIManager.GameState target) {
        ExceptionLabel.text = string.Empty;
        ExceptionLabel.enabled = false;
    }

    /// <summary>
    /// The extra Debug.Log calls log at plain Log level, so they pass back through this handler
    /// without being added to the label.
    /// </summary>
    void HandleException(string @condition, string stackTrace, LogType type) {
        if (type == LogType.Exception || type == LogType.Error) {
            ExceptionLabel.enabled = true;
            ExceptionLabel.text += condition + "\n";
            Debug.Log("Time " + System.DateTime.Now.ToLongTimeString());
            if (TurnManager.CurrentPlayer != null) Debug.Log("CurrenPlayer " + TurnManager.CurrentPlayer.name);
            Debug.Log("CurrenPhase " + TurnManager.CurrentPhase);
        }
    }

}
