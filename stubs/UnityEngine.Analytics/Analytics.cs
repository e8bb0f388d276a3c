// Stand-in for Unity Analytics: an event sent is printed to the log and counts as sent.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult
    {
        Ok
    }

    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            // An event may come without data.
            Debug.Log("Analytics " + customEventName + ": " + (eventData == null ? "" : string.Join(", ", eventData.Select(x => x.Key + "=" + x.Value))));
            return AnalyticsResult.Ok;
        }
    }
}
