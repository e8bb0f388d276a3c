/*
 * Upgrade screen with two character slots, a head and hilt panel (Head) and an enchantment roll.
 * SetUpUpgrades opens it on the living player, builds a portrait or tombstone per player and shows
 * tutorials; selecting a character rebinds Head and the enchantment labels through SetCharButtons.
 * Rolling spends UpgradeCostEnchantment for a random option held in EnchantRoll until Accept swaps
 * it in for the weapon's current enchantment; CloseClicked tears the portraits down, runs the
 * callback and raises UpgradeClosed.
 */
using UnityEngine;
using System.Linq;
using System;

public class UpgradeMasterHandle : MonoBehaviour {
    public UpgradeHeadHandler Head;

    public BoxCollider2D[] CloseButton;
    public Transform[] CharPos;
    public UI2DSprite[] CharTombs;
    public UIButton[] CharButtons;

    public UILabel EnchantmentTop, EnchantmentBottom;
    public UIButton EnchantmentAccept;
    public BoxCollider2D EnchantmentRoll;

    public GameObject RollButton, RollButtonInsufficient;
    public GameObject[] LeftSelectEnchant, RightSelectEnchant;
    public ParticleSystem LeftSelectParticle, RightSelectParticle;

    public ParticleSystem[] ParticleCreate;
    public ParticleSystem[] ParticleApply;
    public ParticleSystem[] ParticleEquip;

    public UILabel EnchantementPrice, EnchantementPriceInsf;
    System.Action cb;
    CharMainHandle charInside;
    WeaponManager.Weapon currentWeapon;
    /// <summary>
    /// The weapon's one enchantment, gem or rune, or null; the three kinds share one slot.
    /// </summary>
    WeaponUpgradeOption currentEnchantment;
    /// <summary>
    /// Rolled option waiting to be accepted; null when nothing is pending.
    /// </summary>
    WeaponUpgradeOption EnchantRoll;
    public static event EventManager.EventHandler UpgradeClosed;
    void Start() {
        foreach (var item in CloseButton) {
            UIEventListener.Get(item.gameObject).onClick += CloseClicked;
        }
        UIEventListener.Get(EnchantmentRoll.gameObject).onClick += EnchantmentRollClicked;
        UIEventListener.Get(EnchantmentAccept.gameObject).onClick += EnchantmentAcceptClicked;
        // Button 0 always selects Player1 and button 1 Player2, matching the slot indices used in
        // SetUpChars.
        UIEventListener.Get(CharButtons[0].gameObject).onClick += CharSelectClicked1;
        UIEventListener.Get(CharButtons[1].gameObject).onClick += CharSelectClicked2;

        // Price labels are filled once here, not on each opening.
        EnchantementPrice.text = GameSettings.Instance.UpgradeCostEnchantment.ToString();
        EnchantementPriceInsf.text = GameSettings.Instance.UpgradeCostEnchantment.ToString();
    }

    public void SetUpUpgrades(System.Action callback) {
        gameObject.SetActive(true);

        // Player2 is selected only when Player1 is dead.
        if (PartyManager.Instance.Player1IsDead)
            SetCharButtons(PartyManager.Instance.Player2);
        else
            SetCharButtons(PartyManager.Instance.Player1);

        SetUpChars(PartyManager.Instance.Player1, 0);
        SetUpChars(PartyManager.Instance.Player2, 1);

        // cb is stored after SetCharButtons, which passes CheckFundsForRoll to Head rather than
        // cb.
        cb = callback;
        EnchantmentTop.text = Localization.Get("EnchantmentTry");
        SetMainCharsOutofWay();

        TutorialHandle.Instance.ShowUpgradeTutorials();
    }

    void SetMainCharsOutofWay() {
        foreach (var item in PartyManager.AllParty) {
            item.transform.localPosition = new Vector3(2016.0f, 0.0f);
        }
    }

    void CharSelectClicked1(GameObject go) {
        SetCharButtons(PartyManager.Instance.Player1);
        bool enable = true;
        foreach (var item in LeftSelectEnchant) {
            item.SetActive(enable);
        }
        foreach (var item in RightSelectEnchant) {
            item.SetActive(!enable);
        }
        // Player1 lights the left highlights and particles, Player2 the right ones.
        LeftSelectParticle.enableEmission = enable;
        RightSelectParticle.enableEmission = !enable;
    }

    void CharSelectClicked2(GameObject go) {
        SetCharButtons(PartyManager.Instance.Player2);
        bool enable = false;
        foreach (var item in LeftSelectEnchant) {
            item.SetActive(enable);
        }
        foreach (var item in RightSelectEnchant) {
            item.SetActive(!enable);
        }
        LeftSelectParticle.enableEmission = enable;
        RightSelectParticle.enableEmission = !enable;
    }

    void SetCharButtons(CharMainHandle character) {
        charInside = character;
        // currentWeapon must be set before SetupEnchantment reads it.
        currentWeapon = charInside.CurrentWeapon;
        // CheckFundsForRoll becomes Head's purchase callback, so the roll button re-checks funds
        // after each head or hilt purchase.
        Head.SetUpUpgrades(character, CheckFundsForRoll);
        SetupEnchantment();
    }

    void SetUpChars(CharMainHandle chr, int index) {
        // A dead player gets a tombstone sprite picked by class index and no select button, so it
        // cannot be chosen.
        if (chr.CurrentHealth <= 0) {
            // Char is dead
            CharTombs[index].gameObject.SetActive(true);
            CharTombs[index].sprite2D = Singleton<UIManager>.Instance.EndGameScreen.DeadGuys[(int)chr.Stats.charClassNew];
            CharButtons[index].gameObject.SetActive(false);
        } else {
            CharTombs[index].gameObject.SetActive(false);
            var anim = chr.Stats.Prefab.Spawn<Animator>();
            // Every renderer of the spawned model is moved onto this screen's layer.
            foreach (var item in anim.GetComponentsInChildren<Renderer>()) {
                item.gameObject.layer = gameObject.layer;
            }
            var HingeClone = anim.GetComponent<HingeHandler>();
            if (HingeClone != null) {
                // With HingeRoot cleared before its Start, the clone's HingeHandler disables
                // itself and leaves the hinge parts under the clone.
                HingeClone.HingeRoot = null;
            }
            // Passing false keeps the prefab's local position, rotation and scale relative to the
            // slot.
            anim.transform.SetParent(CharPos[index], false);
            CharButtons[index].gameObject.SetActive(true);
        }
    }

    void CloseClicked(GameObject go) {
        for (int c = 0; c < 2; c++) {
            // Dead players leave their slot empty, so empty slots are skipped.
            if (CharPos[c].childCount == 0)
                continue;
            Destroy(CharPos[c].GetChild(0).gameObject);
        }
        // Closing throws away an unaccepted roll.
        EnchantRoll = null;
        foreach (var item in ParticleApply) {
            item.enableEmission = false;
        }
        if (cb != null)
            cb();
        gameObject.SetActive(false);
        if (UpgradeClosed != null)
            UpgradeClosed();
    }

    void SetupEnchantment() {
        // Only the first matching upgrade is shown.
        currentEnchantment = currentWeapon.CurrentActiveUpgrades.FirstOrDefault(x => x.Type == "Enchantment" || x.Type == "Gem" || x.Type == "Rune");
        if (currentEnchantment == null) {
            EnchantmentBottom.text = Localization.Get("EnchantmentEmpty");
        } else {
            EnchantmentBottom.text = "[b]" + currentEnchantment.Name + "[/b]\n" + Localization.Get(string.Format("Upgrade_{0}_{1}", currentEnchantment.Type, currentEnchantment.Index));
        }
        // Also check if we have a roll
        if (EnchantRoll == null) {
            // A pending roll survives a character switch and keeps Accept enabled; without one the
            // top label resets and Accept is disabled.
            EnchantmentTop.text = Localization.Get("EnchantmentTry");
            EnchantmentAccept.isEnabled = false;
        }
        CheckFundsForRoll();
    }

    void EnchantmentRollClicked(GameObject go) {
        if (PartyManager.Instance.Frag >= GameSettings.Instance.UpgradeCostEnchantment) {
            PartyManager.Instance.Frag -= GameSettings.Instance.UpgradeCostEnchantment;
            SaveGameManager.SaveResources();
            SaveGameManager.ForceSave();
            Singleton<UIManager>.Instance.DialogUI.UpdateResourceText();
            // Draws from all three lists together, excluding the current enchantment; a new roll
            // replaces any pending one.
            EnchantRoll = SingletonWithFullInspector<WeaponManager>.Instance.EnchantmentList.Concat(SingletonWithFullInspector<WeaponManager>.Instance.GemList).Concat(SingletonWithFullInspector<WeaponManager>.Instance.RuneList).Where(x => x != currentEnchantment).RandomItem();
            EnchantmentTop.text = "[b]" + EnchantRoll.Name + "[/b]\n" + Localization.Get(string.Format("Upgrade_{0}_{1}", EnchantRoll.Type, EnchantRoll.Index));
            EnchantmentAccept.isEnabled = true;
            foreach (var item in ParticleCreate) {
                item.Emit(40);
            }
            foreach (var item in ParticleApply) {
                item.enableEmission = true;
            }
            CheckFundsForRoll();
            // E.g. UpgradeCostEnchantment 20, UpgradeCost 50, Frag 60: after the roll Frag is 40,
            // below 50, so Head is rebuilt and its buttons show the insufficient state.
            if (PartyManager.Instance.Frag < GameSettings.Instance.UpgradeCost)
                Head.SetUpUpgrades(charInside, CheckFundsForRoll);
        }
    }

    void CheckFundsForRoll() {
        bool funds = PartyManager.Instance.Frag >= GameSettings.Instance.UpgradeCostEnchantment;
        RollButtonInsufficient.SetActive(!funds);
        RollButton.SetActive(funds);
        EnchantmentRoll.enabled = funds;
    }

    void EnchantmentAcceptClicked(GameObject go) {
        // No Frag is charged here; the price was paid when rolling. Accept is only enabled after a
        // roll, so EnchantRoll is expected to be set.
        if (currentEnchantment != null) {
            currentWeapon.CurrentActiveUpgrades.Remove(currentEnchantment);
            string file = string.Format("{0}_{1}_{2}", charInside.Stats.ClassAsString, currentEnchantment.Type, currentEnchantment.Index);
            SaveGameManager.RemoveUpgrade(file);
        }

        string file1 = string.Format("{0}_{1}_{2}", charInside.Stats.ClassAsString, EnchantRoll.Type, EnchantRoll.Index);
        SaveGameManager.Data.NumberOfEnchantmentUpgrades++;
        SaveGameManager.AddUpgrade(file1);
        Singleton<EncounterManager>.Instance.HandleUpgradeReward(file1, false);

        EnchantRoll = null;
        foreach (var item in ParticleApply) {
            item.enableEmission = false;
        }
        foreach (var item in ParticleEquip) {
            item.Emit(40);
        }

        // Rebuilding disables Accept again through SetupEnchantment, since EnchantRoll is now
        // null.
        SetCharButtons(charInside);
    }



}
