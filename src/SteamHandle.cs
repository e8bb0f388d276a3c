/*
 * Wraps Steamworks for the player's persona name, the global leaderboard, achievements and stats,
 * the install folders of subscribed workshop items, and publishing encounter packs. Start must run
 * with Steam initialized before publishing, because it creates the CallResult objects and requests
 * the leaderboard handle. A publish goes through SendWorkshop, then CreateItem and
 * OnCreateItemResult for a new item, then SendStoryToSteam, SubmitItemUpdate and
 * OnSubmitItemUpdateResult. The last step passes the result to the caller's callback. The pack,
 * change log, image path and callback wait in fields between these steps, so starting a second
 * publish before the first returns replaces them.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class SteamHandle : Singleton<SteamHandle> {

    public static bool SteamConnected;

    private static string SteamId = null;
    /// <summary>
    /// SteamId is only set in Start, and only when Steam is initialized.
    /// </summary>
    public static string PlayerName {
        get {
            // Has steam retured a name?
            if (SteamId != null) {
                return SteamId;
            }
            // Default Name, if steam fails or is not initialized
            return Environment.UserName;
        }
    }

    void Start() {
        if (SteamManager.Initialized) {
            SteamId = SteamFriends.GetPersonaName();
            SteamConnected = true;
            // The CallResult objects exist only after this branch runs; SendWorkshop and
            // SendStoryToSteam call Set on them.
            m_LeaderboardFindResult = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFindResult);
            m_CreateItemResult = CallResult<CreateItemResult_t>.Create(OnCreateItemResult);
            m_SubmitItemUpdateResult = CallResult<SubmitItemUpdateResult_t>.Create(OnSubmitItemUpdateResult);

            // The leaderboard handle arrives asynchronously in OnLeaderboardFindResult.
            SteamAPICall_t handle = SteamUserStats.FindLeaderboard("Global Leaderboard");
            m_LeaderboardFindResult.Set(handle);

            print("SteamID " + SteamId);
        }
    }
    private CallResult<LeaderboardFindResult_t> m_LeaderboardFindResult;
    private CallResult<CreateItemResult_t> m_CreateItemResult;
    private CallResult<SubmitItemUpdateResult_t> m_SubmitItemUpdateResult;

    /// <summary>
    /// Static so the static SendHighScore can use it; it keeps its default value until the find
    /// call returns.
    /// </summary>
    static SteamLeaderboard_t LeaderBoardHandle;

    void OnLeaderboardFindResult(LeaderboardFindResult_t pCallback, bool bIOFailure) {
        LeaderBoardHandle = pCallback.m_hSteamLeaderboard;
    }

    public static void SendHighScore(int Score) {
        if (SteamManager.Initialized) {
            // KeepBest makes Steam keep the higher of the stored and the new score; no detail
            // values are attached.
            SteamUserStats.UploadLeaderboardScore(LeaderBoardHandle, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, Score, new int[0], 0);
            print("Sending score " + Score);
        }
    }

    public static void UnlockAchievement(string achievementID) {
        if (SteamManager.Initialized) {
            print("UnlockAchievement, " + achievementID);
            SteamUserStats.SetAchievement(achievementID);
            // StoreStats submits the changed achievement to Steam, and it runs once for every
            // unlock call.
            SteamUserStats.StoreStats();
        }
    }

    public static void ProgressAchivementStat(string statID, int value) {
        if (SteamManager.Initialized) {
            print("ProgressAchivementStat, " + statID + " " + value);
            // SetStat overwrites the stat with the given value, so callers pass the total and not
            // an increment.
            SteamUserStats.SetStat(statID, value);
            SteamUserStats.StoreStats();
        }
    }

    /// <summary>
    /// Returns an empty list when Steam is not initialized. Otherwise it returns one install folder
    /// path for each subscribed item, in the order Steam lists them.
    /// </summary>
    public static List<string> ReadWorkshopItems() {
        List<string> Result = new List<string>();
        if (!SteamManager.Initialized) return Result;

        var count = SteamUGC.GetNumSubscribedItems();
        PublishedFileId_t[] items = new PublishedFileId_t[count];
        SteamUGC.GetSubscribedItems(items, count);

        print("we have subscriptions " + count);

        ulong SizeOnDisk;
        string tempPath;
        uint TimeStamp;

        foreach (var item in items) {
            // The folder path buffer size passed is 1050 * 4 = 4200 characters.
            SteamUGC.GetItemInstallInfo(item, out SizeOnDisk, out tempPath, (uint) 1050 * 4, out TimeStamp);

            Result.Add(tempPath);
        }
        return Result;
    }

    public void SendWorkshop(EncounterPack pack, string changeLog, string ImagePath, Action<EResult> callback) {
        WCallBack = callback;
        PublishingFile = pack;
        ChangeLog = changeLog;
        UserImagePath = ImagePath;
        
        
        // A pack with a steamID above zero was published before, so it is updated in place.
        // Otherwise a new item is created, and the upload continues in OnCreateItemResult.
        if (pack.steamID > 0) {
            CurrentPublishFileID = pack.steamID;
            print("Editing an existing workshop item " + CurrentPublishFileID);
            SendStoryToSteam(new PublishedFileId_t(CurrentPublishFileID), true);
        }
        else {
            print("Creating a new workshop item");
            SteamAPICall_t handle = SteamUGC.CreateItem(SteamManager.AppID, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
            m_CreateItemResult.Set(handle);
        }
    }

    /// <summary>
    /// Static state that SendWorkshop sets and the result callbacks read.
    /// </summary>
    static EncounterPack PublishingFile;
    static string ChangeLog;
    static string UserImagePath;
    Action<EResult> WCallBack;

    /// <summary>
    /// Writes the new ID into the pack so its next publish updates this item instead of creating
    /// another. A failed creation goes with its result to the caller's callback and uploads nothing.
    /// </summary>
    void OnCreateItemResult(CreateItemResult_t pCallback, bool bIOFailure) {
        if (pCallback.m_bUserNeedsToAcceptWorkshopLegalAgreement) print("Need legal"); 
        if (bIOFailure || pCallback.m_eResult != EResult.k_EResultOK) {
            if (WCallBack != null) WCallBack(bIOFailure ? EResult.k_EResultIOFailure : pCallback.m_eResult);
            WCallBack = null;
            return;
        }
        CurrentPublishFileID = pCallback.m_nPublishedFileId.m_PublishedFileId;
        PublishingFile.steamID = CurrentPublishFileID;
        SendStoryToSteam(pCallback.m_nPublishedFileId, false);
    }

    /// <summary>
    /// ID of the item being published; the page opened after a successful upload uses it.
    /// </summary>
    ulong CurrentPublishFileID;

    /// <summary>
    /// Builds one update. It sets title, description, language and public visibility, then exports
    /// the pack into a temp folder named after the item ID and uses that folder as the content. It
    /// then picks the preview image and submits the update with the change log.
    /// </summary>
    void SendStoryToSteam(PublishedFileId_t ID, bool isUpdate) {
        UGCUpdateHandle_t updateHandle = SteamUGC.StartItemUpdate(SteamManager.AppID, ID);

        SteamUGC.SetItemTitle(updateHandle, PublishingFile.Title);
        SteamUGC.SetItemDescription(updateHandle, PublishingFile.Description);
        SteamUGC.SetItemUpdateLanguage(updateHandle, "us-EN");
        SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);




        string tempPath = Application.temporaryCachePath + "/" + ID.m_PublishedFileId;
        // The folder is deleted and recreated so leftover files from an earlier export are not
        // uploaded with this one.
        if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
        Directory.CreateDirectory(tempPath);

        SingletonWithFullInspector<EncounterDatabase>.Instance.ExportEncounterToFile(PublishingFile.FileName, tempPath + "/" + PublishingFile.FileName);

        SingletonWithFullInspector<EncounterDatabase>.Instance.ExportToUserStories(PublishingFile.FileName, false);

        print(tempPath);
        SteamUGC.SetItemContent(updateHandle, tempPath);
        // A user image is sent whenever one is given. A new item without one gets
        // SteamWorkshop.jpg from streaming assets, and an update without one keeps its current
        // preview.
        if (!string.IsNullOrEmpty(UserImagePath)) {
            print(UserImagePath);
            SteamUGC.SetItemPreview(updateHandle, UserImagePath);
        }
        else if (!isUpdate) {
            UserImagePath = Application.streamingAssetsPath + "/SteamWorkshop.jpg";
            print("Sending default image");
            SteamUGC.SetItemPreview(updateHandle, UserImagePath);
        }

        SteamAPICall_t handle = SteamUGC.SubmitItemUpdate(updateHandle, ChangeLog);
        m_SubmitItemUpdateResult.Set(handle);
    }

    /// <summary>
    /// On success opens the overlay on the item's page, then passes the result to the callback and
    /// clears it, so that callback is not called again.
    /// </summary>
    void OnSubmitItemUpdateResult(SubmitItemUpdateResult_t pCallback,bool bIOFailure) {
        if (pCallback.m_bUserNeedsToAcceptWorkshopLegalAgreement) print("Need legal"); 
        if (pCallback.m_eResult == EResult.k_EResultOK) {
            print("Uploaded correctly");
            SteamFriends.ActivateGameOverlayToWebPage("steam://url/CommunityFilePage/" + CurrentPublishFileID);
        }

        if (pCallback.m_eResult != EResult.k_EResultOK) print("There was a problem " + pCallback.m_eResult);
        if (WCallBack != null) WCallBack(pCallback.m_eResult);
        WCallBack = null;
    }

    /// <summary>
    /// Opens the workshop page of the pack holding the current encounter. It does nothing without
    /// Steam, when the encounter has no author, or when that pack's steamID is zero, meaning it was
    /// never published.
    /// </summary>
    public void OpenCurrentEncountersWorkshopPage() {
        if (!SteamConnected) return;
        Encounter_Holder currentEnc = Singleton<EncounterManager>.Instance.CurrentEncounter;
        if (currentEnc == null) return;
        if (currentEnc.Author == null) return;

        var res = SingletonWithFullInspector<EncounterDatabase>.Instance.FileSystem.Values.FirstOrDefault(x => x.Encounters.Contains(currentEnc));
        if (res == null || res.steamID == 0) return;

        SteamFriends.ActivateGameOverlayToWebPage("steam://url/CommunityFilePage/" + res.steamID);

    }

    /// <summary>
    /// Opens the Steam overlay on a store recommendation page.
    /// </summary>
    public static void OpenRecomendPage() {
        SteamFriends.ActivateGameOverlayToWebPage("http://store.steampowered.com/recommended/recommendgame/YOUR_STEAM_APP_ID");
    }

}
