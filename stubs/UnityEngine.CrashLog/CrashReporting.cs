// Stand-in for Unity's crash reporting service: there is no service to start, so Init does nothing.
namespace UnityEngine.CrashLog
{
    public static class CrashReporting
    {
        public static void Init(string appId, string version = "", string user = "")
        {
        }
    }
}
