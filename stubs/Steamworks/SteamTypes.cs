// Stand-in for the Steamworks.NET handles, call-result structs and enums the game names. The handles
// are only passed through; the results are never produced, as no Steam client runs.
namespace Steamworks
{
    public struct AppId_t
    {
    }

    public struct SteamAPICall_t
    {
    }

    public struct SteamLeaderboard_t
    {
    }

    public struct UGCUpdateHandle_t
    {
    }

    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }
    }

    public struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultIOFailure = 15
    }

    public enum ELeaderboardUploadScoreMethod
    {
        k_ELeaderboardUploadScoreMethodKeepBest
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity
    }

    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic
    }
}
