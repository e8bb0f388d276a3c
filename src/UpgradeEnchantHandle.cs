/*
 * Shop dialog offering up to four enchantments, gems or runes for a character's current weapon.
 * SetUpUpgrades picks the list for the type and fills the UpgradeButtonHandle slots, and each
 * slot's callback leads to BuyUpgrade, which charges Frag, records the upgrade and closes the
 * dialog. cb runs when the dialog finishes and when a purchase fails for lack of funds.
 */
using UnityEngine;
using System.Linq;
using System;

public class UpgradeEnchantHandle : MonoBehaviour {

    public UpgradeButtonHandle[] Upgrades;
    public UILabel Header;
    System.Action cb;
    private WeaponManager.Weapon currentWeapon;

    CharMainHandle CurrentChar;

    /// <summary>
    /// A "{Trade_<type>}" shop of the dialog: it sells to Player1, or to Player2 when Player1 is dead.
    /// </summary>
    public void SetUpShop(string type, Action callback) {
        SetUpUpgrades(PartyManager.Instance.Player1IsDead ? PartyManager.Instance.Player2 : PartyManager.Instance.Player1, type, callback);
    }

    public void SetUpUpgrades(CharMainHandle character, string type, Action callback) {
        gameObject.SetActive(true);
        currentWeapon = character.CurrentWeapon;
        CurrentChar = character;
        cb = callback;

        WeaponUpgradeOption[] AvaliableList;
        // Any type other than these three logs an error and closes the dialog through
        // DialogClicked, which still runs the callback.
        if (type == "Enchantment") {
            AvaliableList = SingletonWithFullInspector<WeaponManager>.Instance.EnchantmentList;
            type = "Enchantment";
            Header.text = "Enchanter";
        } else if (type == "Gem") {
            AvaliableList = SingletonWithFullInspector<WeaponManager>.Instance.GemList;
            type = "Gem";
            Header.text = "Jewelcrafter";
        } else if (type == "Rune") {
            AvaliableList = SingletonWithFullInspector<WeaponManager>.Instance.RuneList;
            type = "Rune";
            Header.text = "Runeforger";
        } else {
            Debug.LogError("Wrong Upgrade type! " + type);
            DialogClicked(null);
            return;
        }

        // Owned upgrades of this type come first, then the shuffled list; Union drops repeats
        // before taking four. E.g. owning gem G2 with the list shuffled to G4, G2, G1, G6 gives
        // G2, G4, G1, G6.
        AvaliableList = currentWeapon.CurrentActiveUpgrades.Where(x => x.Type == type).Union(AvaliableList.ShuffleASync()).Take(4).ToArray();

        for (int c = 0; c < Upgrades.Length; c++) {
            if (c < AvaliableList.Length) {
                // upg is declared inside the loop, so each button's lambda captures its own
                // option.
                WeaponUpgradeOption upg = AvaliableList[c];
                bool isSelected = currentWeapon.CurrentActiveUpgrades.Contains(upg);
                string translation = "[b]" + upg.Name + "[/b]\n" + Localization.Get(string.Format("Upgrade_{0}_{1}", type, upg.Index));
                Upgrades[c].SetUp(translation, isSelected, () => BuyUpgrade(upg, type));
            } else {
                // Not implemted yet!
                Upgrades[c].SetUp("Not implemented", false);
            }
        }
    }

    void BuyUpgrade(WeaponUpgradeOption upg, string type) {
        // An upgrade the weapon already has stays clickable, but is not bought again.
        if (currentWeapon.CurrentActiveUpgrades.Contains(upg))
            return;
        // Buy
        if (PartyManager.Instance.Frag < GameSettings.Instance.UpgradeCost) {
            print("没有足够的碎片！");
            if (cb != null)
                cb();
            return;
        }
        // The save key is class, type and index joined by underscores.
        string file = string.Format("{0}_{1}_{2}", CurrentChar.Stats.ClassAsString, type, upg.Index);
        SaveGameManager.AddUpgrade(file);
        Singleton<EncounterManager>.Instance.HandleUpgradeReward(file, true);
        // The same cost comes off both Frag and the first ResourceRewards entry.
        PartyManager.Instance.Frag -= GameSettings.Instance.UpgradeCost;
        Singleton<EncounterManager>.Instance.ResourceRewards[0] -= GameSettings.Instance.UpgradeCost;
        if (cb != null)
            cb();

        gameObject.SetActive(false);
    }

    void DialogClicked(GameObject go) {
        if (cb != null)
            cb();

        gameObject.SetActive(false);
    }



}
