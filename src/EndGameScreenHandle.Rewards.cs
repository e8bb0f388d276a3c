using System.Collections;
using System.Linq;
using UnityEngine;

public partial class EndGameScreenHandle
{
    /// <summary>
    /// Shows what this game unlocked (during the run and as end rewards) in a row centred on
    /// RewardRoot, one after another: the unlock effect, then the reward with its name and a sound.
    /// With nothing unlocked NoRewardObj shows instead. The list is read before the first wait,
    /// because Start resets the game right after starting this.
    /// </summary>
    IEnumerator GiveRewards()
    {
        string[] unlocks = SaveGameManager.Data.UnlocksThisGame.ToArray();
        NoRewardObj.SetActive(unlocks.Length == 0);
        for (int i = 0; i < unlocks.Length; i++)
        {
            yield return new WaitForSeconds(DelayBetweenRewards);
            var pos = new Vector3((i - (unlocks.Length - 1) / 2f) * RewardXDiff, 0);
            Transform fx = RewardFXUnlock.Spawn();
            fx.SetParent(RewardRoot, false);
            fx.localPosition = pos;
            yield return new WaitForSeconds(FXToSpawnDelay);
            Transform reward = RewardPref.Spawn();
            reward.SetParent(RewardRoot, false);
            reward.localPosition = pos;
            reward.GetComponentInChildren<UILabel>().text = unlocks[i].SplitCamelCase();
            NGUITools.PlaySound(RewardComeSFX);
        }
    }
}
