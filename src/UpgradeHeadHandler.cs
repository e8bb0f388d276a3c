/*
 * Head and hilt upgrade rows for a character's current weapon, with one UpgradeButtonHandle per
 * option in the weapon's HeadUpgrades and HiltUpgrades arrays. A click reaches BuyUpgrade, which
 * charges Frag, records and saves the upgrade, runs the stored callback and rebuilds both rows, so
 * the panel stays open between purchases.
 */
using UnityEngine;
using System;

public class UpgradeHeadHandler : MonoBehaviour {

    public UpgradeButtonHandle[] HeadUpgrades;
    public UpgradeButtonHandle[] HiltUpgrades;
    CharMainHandle CurrentChar;
    private WeaponManager.Weapon currentWeapon;
    System.Action cb;

    public void SetUpUpgrades(CharMainHandle character, Action callback = null) {
        cb = callback;
        gameObject.SetActive(true);
        currentWeapon = character.CurrentWeapon;
        CurrentChar = character;

        // Head
        for (int c = 0; c < HeadUpgrades.Length; c++) {
            // Button slots beyond the weapon's options get a placeholder with no callback.
            if (c < currentWeapon.HeadUpgrades.Length) {
                WeaponUpgradeOption upg = currentWeapon.HeadUpgrades[c];
                bool isSelected = currentWeapon.CurrentActiveUpgrades.Contains(upg);
                // Head and hilt texts are keyed by weapon name rather than by character class.
                string translation = Localization.Get(string.Format("Upgrade_{0}_Head_{1}", currentWeapon.WeaponName, upg.Index));
                HeadUpgrades[c].SetUp(translation, isSelected, () => BuyUpgrade(upg, "Head"));
            } else {
                // Not implemted yet!
                HeadUpgrades[c].SetUp("Not implemented", false);
            }
        }

        // Hilt
        for (int c = 0; c < HiltUpgrades.Length; c++) {
            if (c < currentWeapon.HiltUpgrades.Length) {
                WeaponUpgradeOption upg = currentWeapon.HiltUpgrades[c];
                bool isSelected = currentWeapon.CurrentActiveUpgrades.Contains(upg);
                string translation = Localization.Get(string.Format("Upgrade_{0}_Hilt_{1}", currentWeapon.WeaponName, upg.Index));
                HiltUpgrades[c].SetUp(translation, isSelected, () => BuyUpgrade(upg, "Hilt"));
            } else {
                // Not implemted yet!
                HiltUpgrades[c].SetUp("Not implemented", false);
            }
        }
    }

    void BuyUpgrade(WeaponUpgradeOption upg, string type) {
        // An upgrade the weapon already has stays clickable, but is not bought again.
        if (currentWeapon.CurrentActiveUpgrades.Contains(upg))
            return;
        // Buy
        if (PartyManager.Instance.Frag < GameSettings.Instance.UpgradeCost) {
            // Unlike the enchantment shop, a failed purchase here does not run the callback.
            print("没有足够的碎片！");
            return;
        }
        string file = string.Format("{0}_{1}_{2}", CurrentChar.Stats.ClassAsString, type, upg.Index);
        SaveGameManager.Data.NumberOfHeadHiltUpgrades++;
        SaveGameManager.AddUpgrade(file);
        Singleton<EncounterManager>.Instance.HandleUpgradeReward(file, false);
        PartyManager.Instance.Frag -= GameSettings.Instance.UpgradeCost;
        // Resources are saved and a save is forced right away, then the on-screen resource text is
        // refreshed.
        SaveGameManager.SaveResources();
        SaveGameManager.ForceSave();
        Singleton<UIManager>.Instance.DialogUI.UpdateResourceText();
        if (cb != null)
            cb();
        // Rebuilding passes cb on again and redraws every button against the lowered Frag, so
        // options that are no longer affordable switch to their disabled state.
        SetUpUpgrades(CurrentChar, cb);
    }
}
