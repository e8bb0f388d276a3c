// Stand-in for Steamworks.NET's CallResult<T>. No Steam client runs, so no call completes and the
// callback is never run. A value type here: SteamHandle creates its call results only when Steam is
// initialised, and SendWorkshop sets them regardless; an empty call result then simply never
// completes, where a null one would throw.
namespace Steamworks
{
    public struct CallResult<T>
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
