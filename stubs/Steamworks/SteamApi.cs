// Stand-in for the Steamworks.NET interfaces the game calls, answering as a Steam client that is not
// running: no user, no stats stored, no subscribed items, no cloud files, no overlay, and every
// asynchronous call returns a handle whose call result never completes.
namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            // An empty name here, where Steamworks.NET returns the signed-in user's persona name.
            return string.Empty;
        }

        public static void ActivateGameOverlayToWebPage(string url)
        {
        }
    }

    public static class SteamUserStats
    {
        public static SteamAPICall_t FindLeaderboard(string name)
        {
            return new SteamAPICall_t();
        }

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t leaderboard, ELeaderboardUploadScoreMethod method, int score, int[] details, int detailCount)
        {
            return new SteamAPICall_t();
        }

        public static bool SetAchievement(string name)
        {
            // Nothing is set and false comes back, where Steam marks the achievement and returns
            // true.
            return false;
        }

        public static bool SetStat(string name, int data)
        {
            return false;
        }

        public static bool StoreStats()
        {
            return false;
        }
    }

    public static class SteamUGC
    {
        public static uint GetNumSubscribedItems()
        {
            return 0;
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] items, uint maxEntries)
        {
            // Leaves items untouched and returns 0, where Steam fills it with subscribed item IDs.
            return 0;
        }

        public static bool GetItemInstallInfo(PublishedFileId_t file, out ulong sizeOnDisk, out string folder, uint folderSize, out uint timeStamp)
        {
            sizeOnDisk = 0;
            folder = null;
            timeStamp = 0;
            return false;
        }

        public static SteamAPICall_t CreateItem(AppId_t app, EWorkshopFileType type)
        {
            return new SteamAPICall_t();
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t app, PublishedFileId_t file)
        {
            return new UGCUpdateHandle_t();
        }

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string title)
        {
            return false;
        }

        public static bool SetItemDescription(UGCUpdateHandle_t handle, string description)
        {
            return false;
        }

        public static bool SetItemUpdateLanguage(UGCUpdateHandle_t handle, string language)
        {
            return false;
        }

        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility visibility)
        {
            return false;
        }

        public static bool SetItemContent(UGCUpdateHandle_t handle, string folder)
        {
            return false;
        }

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string file)
        {
            return false;
        }

        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string changeNote)
        {
            return new SteamAPICall_t();
        }
    }

    public static class SteamRemoteStorage
    {
        public static int GetFileCount()
        {
            return 0;
        }

        public static string GetFileNameAndSize(int index, out int size)
        {
            size = 0;
            return string.Empty;
        }

        public static int FileRead(string name, byte[] data, int size)
        {
            return 0;
        }

        public static bool FileWrite(string name, byte[] data, int size)
        {
            // No cloud file is written and false comes back; Steam stores the bytes and returns
            // true.
            return false;
        }

        public static bool FileDelete(string name)
        {
            return false;
        }
    }
}
