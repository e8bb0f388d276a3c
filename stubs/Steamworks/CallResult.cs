// Stand-in for Steamworks.NET's CallResult<T>. No Steam client runs, so no call completes and the
// callback is never run. A class, as in the library: SteamHandle creates its call results only when
// Steam is initialised, so offline they stay null and nothing may set them (the Workshop publish button
// checks SteamHandle.SteamConnected first).
namespace Steamworks
{
    public class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            return new CallResult<T>();
        }

        public void Set(SteamAPICall_t hAPICall)
        {
        }
    }
}
