/*
 * Ends a run and shows its results. OpenGameEndScreen stores the two party members, their names
 * and the score in static fields. It reports the result to analytics, achievements and the Steam
 * leaderboard. On a win it grants unlocks and loads an ending video level, and AfterVideoCall
 * later shows the screen; on a loss it shows this screen at once. Start then fills the screen from
 * those static fields, saves a new best score, starts the reward display and resets the current
 * game. Each unlock is saved as an "Unlock_" plus ID encounter variable and added to
 * UnlocksThisGame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class EndGameScreenHandle : MonoBehaviour {
    private const float RewardXDiff = 80f;
    private const float DelayBetweenRewards = 0.3f;
    private const float FXToSpawnDelay = 0.15f;

    /// <summary>
    /// Key under which the best score is kept in SaveGameManager.GlobalPrefs; Start reads and
    /// writes it.
    /// </summary>
    public static string HighScore = "HighScore";

    public GameObject Restart;
    public GameObject MainMenu;
    public Sprite[] DeadGuys;
    public UI2DSprite LeftGuy;
    public UI2DSprite RightGuy;
    public UILabel[] DeadGuyNames;
    public UILabel Score;
    public UILabel HighScoreLabel;
    public Transform RewardRoot, RewardPref, RewardFXUnlock;

    public GameObject NoRewardObj;

    /// <summary>
    /// Set when the end screen opens and cleared by both buttons before they load another level.
    /// </summary>
    public static bool EndGameScreenIsOn;

    private bool Won;

    /// <summary>
    /// Static, so these values outlive this instance across a level load, and Start reads them when
    /// the screen is shown; the names are captured as plain strings at open time.
    /// </summary>
    private static CharMainHandle player1, player2;
    private static int score;
    private static string Name1, Name2;

    public AudioClip RewardComeSFX;

    public void OpenGameEndScreen(bool HasWon) {
        EndGameScreenIsOn = true;
        Won = HasWon;
        player1 = SingletonWithFullInspector<PartyManager>.Instance.Player1;
        player2 = SingletonWithFullInspector<PartyManager>.Instance.Player2;
        Name1 = player1.name;
        Name2 = player2.name;

        AnalyticsManager.SendGameEnd(HasWon);
        // The score is read once, so GameEnd and the leaderboard upload both get the same value.
        score = SingletonWithFullInspector<AchievementManager>.Instance.GetScore();

        SingletonWithFullInspector<AchievementManager>.Instance.GameEnd(Won, score);

        if (Won) {
            GiveEndGameReward();
            // On a win, the first two entries of the party list including the dead are stored in
            // BattleSetter.StaticPlayersSpawned before the video level loads.
            BattleSetter.StaticPlayersSpawned = PartyManager.AllPartyWithDead.Take(2).ToList();

            // The first win plays one video and saves EndGameWatchedOnce; every later win plays
            // the other video.
            if (!SaveGameManager.HasEncounterVariable("EndGameWatchedOnce")) {
                SaveGameManager.SetEncounterVariable("EndGameWatchedOnce", true, 1);
                Application.LoadLevel("05EndVideo1");
            }
            else {
                Application.LoadLevel("05EndVideo2");
            }
        }
        else {
            // A loss shows the screen here; a win leaves it hidden and AfterVideoCall shows it.
            gameObject.SetActive(true);
        }
        // Runs for both outcomes; Application.LoadLevel does not end this method, so the score is
        // still sent after a video level was requested.
        SteamHandle.SendHighScore(score);
    }

    /// <summary>
    /// Shows the screen marked as a win; Start then fills it from the static values that
    /// OpenGameEndScreen stored.
    /// </summary>
    public void AfterVideoCall() {
        Won = true;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Grants the difficulty value plus one rewards: difficulty 0 gives one reward and difficulty 2
    /// gives three. Only the first reward can be a class unlock.
    /// </summary>
    void GiveEndGameReward() {
        var givenRewardsCount = SaveGameManager.GetDifficulty() + 1;

        for (int i = 0; i < givenRewardsCount; i++) {
            GiveReward(i == 0);
        }
    }

    /// <summary>
    /// For the first reward, picks a random class from the nine values 0 to 8 that has no Unlock_
    /// variable. When all nine are unlocked it falls through to an item reward, as the later calls
    /// do. Each grant is added to UnlocksThisGame and saved as an Unlock_ encounter variable.
    /// </summary>
    void GiveReward(bool firstReward) {
        if (firstReward) {
            var ClassesNotYetAvalible = Enumerable.Range(0, 9).Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + Enum<AnimatedClassType>.ToString((AnimatedClassType) x)));

            if (ClassesNotYetAvalible.Any()) {
                var CharClass = ((AnimatedClassType)ClassesNotYetAvalible.RandomItem()).ToStringFast();
                SaveGameManager.Data.UnlocksThisGame.Add(CharClass);
                SaveGameManager.SetEncounterVariable("Unlock_" + CharClass, true, 1);

                print(CharClass + " given as end game reward");
                return;
            }
        }

        var unlockID = GetRewardForClass();
        if (unlockID != null) {
            SaveGameManager.Data.UnlocksThisGame.Add(unlockID);
            SaveGameManager.SetEncounterVariable("Unlock_" + unlockID, true, 1);
            print(unlockID + " given as end game reward");
        }
        else {
            Debug.Log("Wow everything is unlocked..");
        }

    }

    /// <summary>
    /// Searches pools in order: weapons and misc powers of both players' classes, then their
    /// trinkets plus neutral trinkets, then GetOutOfClassReward. Each pool drops IDs that already
    /// have an Unlock_ variable, and a null pick moves on to the next pool. It skips the first
    /// weapon and first trinket of each class, the first three misc powers and the first six
    /// neutral trinkets. When both players share a class, its IDs appear twice in the pool.
    /// </summary>
    string GetRewardForClass() {

        var class1 = player1.Stats.charClassNew;
        var class2 = player2.Stats.charClassNew;

        var WeaponPowers =
            SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(class1)
            .Skip(1)
            .Concat(
                    SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(class2)
                                .Skip(1))
                 .Select(x => x.ID)
               .Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + x));

        var MiscPowers =
            SingletonWithFullInspector<MainClassHolder>.Instance.MainClassDict[class1].MiscPowers
            .Skip(3)
            .Concat(
                    SingletonWithFullInspector<MainClassHolder>.Instance.MainClassDict[class2].MiscPowers
                    .Skip(3))
                    .Select(x => x.ID)
              .Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + x));

        var randomClassReward = WeaponPowers.Concat(MiscPowers).RandomItem();

        if (randomClassReward != null) return randomClassReward;

        var BasicClassDrops = SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(class1)
            .Skip(1).Concat(
                    SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(class2)
                    .Skip(1))
            .Select(x => x.ID)
            .Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + x));

        var NeturalDrops = SingletonWithFullInspector<TraitManager>.Instance.NeturalTrinkets
            .Skip(6)
            .Select(x => x.ID)
            .Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + x));

        randomClassReward = BasicClassDrops.Concat(NeturalDrops).RandomItem();

        if (randomClassReward != null) return randomClassReward;

        return GetOutOfClassReward();
    }

    /// <summary>
    /// Final fallback: draws from the weapons, misc powers and trinkets of every unlocked class
    /// plus the neutral trinkets. It applies the same skips and the same Unlock_ filter. GiveReward
    /// treats a null result as nothing left to unlock.
    /// </summary>
    string GetOutOfClassReward() {
        var ClassesAvalible = Enumerable.Range(0, 9)
            .Where(x => SaveGameManager.HasEncounterVariable("Unlock_" + Enum<AnimatedClassType>.ToString((AnimatedClassType)x)))
            .Select(x => ((AnimatedClassType)x))
            .ToArray();

        var WeaponPowers =
            ClassesAvalible
            .SelectMany(x => SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(x).Skip(1))
           .Select(x => x.ID);

        var MiscPowers =
            ClassesAvalible
            .SelectMany(x => SingletonWithFullInspector<MainClassHolder>.Instance.MainClassDict[x].MiscPowers.Skip(3))
            .Select(x => x.ID);

        var BasicClassDrops =
            ClassesAvalible
            .SelectMany(x => SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(x).Skip(1))
            .Select(x => x.ID);

        var NeturalDrops =
            SingletonWithFullInspector<TraitManager>.Instance.NeturalTrinkets
            .Skip(6)
            .Select(x => x.ID);

        return WeaponPowers.Concat(MiscPowers).Concat(BasicClassDrops).Concat(NeturalDrops)
            .Where(x => !SaveGameManager.HasEncounterVariable("Unlock_" + x))
            .RandomItem();
    }

    /// <summary>
    /// Runs as a coroutine the first time the object is active, so it reads the static fields set
    /// before the screen was shown.
    /// </summary>
    IEnumerator Start() {
        UIEventListener.Get(Restart).onClick += ButtonClickedRestart;
        UIEventListener.Get(MainMenu).onClick += ButtonClickedMainMenu;
        // DeadGuys is indexed by the class enum value, so it needs an entry for every class a
        // player can have.
        LeftGuy.sprite2D = DeadGuys[(int) player1.Stats.charClassNew];
        RightGuy.sprite2D = DeadGuys[(int) player2.Stats.charClassNew];

        DeadGuyNames[0].text = Name1;
        DeadGuyNames[1].text = Name2;
        // A new best is saved and the high score label shown only when the score is strictly
        // greater; a tie changes neither.
        if (SaveGameManager.GlobalPrefs.GetValue<int>(HighScore, 0) < score) {
            HighScoreLabel.gameObject.SetActive(true);
            SaveGameManager.GlobalPrefs.SetValue(HighScore, score);
        }
        Score.text = "[000000]得分[-]" + score;

        // StartCoroutine runs GiveRewards up to its first yield at once, so that part runs before
        // ResetCurrentGame.
        StartCoroutine(GiveRewards());

        SaveGameManager.ResetCurrentGame();

        // The AudioSource starts 0.2 seconds after the screen is filled.
        yield return new WaitForSeconds(0.2f);
        GetComponent<AudioSource>().Play();
    }

    /// <summary>
    /// Both buttons clear EndGameScreenIsOn before loading, so the flag is off in the next level.
    /// </summary>
    void ButtonClickedRestart(GameObject go) {
        EndGameScreenIsOn = false;
        Application.LoadLevel("02CharacterSelector");
    }

    void ButtonClickedMainMenu(GameObject go) {
        EndGameScreenIsOn = false;
        Application.LoadLevel("01MainMenu");
    }
}
