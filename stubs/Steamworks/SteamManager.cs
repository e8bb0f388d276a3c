// Stand-in for the Steamworks.NET SteamManager script: no Steam client runs here, so Steam is never
// initialised and the game takes its offline paths.
using Steamworks;

public static class SteamManager
{
    public static bool Initialized
    {
        get { return false; }
    }

    public static AppId_t AppID
    {
        get { return new AppId_t(); }
    }
}
