/*
 * Runs the encounter dialog panel. It drops the panel in, fills the story text after expanding
 * placeholder tags, can show an enemy speech bubble, reveals reward icons, lays out choice bubbles
 * beside party members and passes the picked choice to EncounterManager. ShowDialog handles each
 * dialog node: it expands text through ParseDictionary and filters and caps the choices. It then
 * hands off to a trade, companion or upgrade screen, starts the party-member chooser, or calls
 * ShowChoices, whose coroutine hooks click and hover handlers onto each bubble as it appears.
 * DialogClicked and DialogHover read the state those steps leave behind: choices, ChoiceDic,
 * ChoiceText, choicePerGuy, Party and the isClicked and PartyChooserInAction flags. OpenUI sets
 * DropDownEndTime, which the reward coroutine started by ShowDialog waits for, and each click runs
 * CloseAllDialogs, which unhooks every bubble before the next dialog wires them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Text;
using System.Collections;
using System.IO;
using Parse;
using UnityEngine;

using Random = UnityEngine.Random;

public class DialogManager : MonoBehaviour
{
    /// <summary>
    /// Raised by DialogClicked once per accepted click, after the history entry is written and just
    /// before the choice is passed to EncounterManager.
    /// </summary>
    public static event EventManager.EventHandler ResponseClicked;

    /// <summary>
    /// Local y the panel tweens to when OpenUI drops it in from y 250; CloseUI sends it up to
    /// DialogCloseY instead.
    /// </summary>
    private const float DialogOpenY = -177;
    private const float DialogCloseY = 500;

    /// <summary>
    /// Rotation amount around z, plus the delay and duration in seconds, for the shake OpenUI
    /// starts together with the drop tween; the shake begins half a second after the drop starts.
    /// </summary>
    private const float shakeAmonth = 2;
    private const float shakedelay = 0.5f;
    private const float shakeduration = 0.3f;

    public GameObject DialogRoot;
    /// <summary>
    /// DialogSprites, DialogCharAttachs and DialogFX are used as parallel arrays: one slot index
    /// picks a bubble sprite, the attach point that places it next to a character, and its particle
    /// effect. In ShowChoices the slot indices come from a placement list whose values run from 0
    /// to 7.
    /// </summary>
    public UI2DSprite[] DialogSprites;
    public Transform[] DialogCharAttachs;
    public ParticleSystem[] DialogFX;
    public UILabel StoryLabel;
    public UILabel Fragment;
    public UILabel Dust;
    public UILabel Rune;
    public UILabel Food;
    public Transform EnemyDialogRoot;
    public UILabel EnemyDialogLabel;
    public Transform EnemyDialogRootREV;
    public UILabel EnemyDialogLabelREV;
    public DialogRewardBox RewardPref;
    public Transform RewardFXGreen;
    public Transform RewardFXRed;
    public Transform RewardFXUnlock;
    public Transform RewardFXQuest;
    public Transform RewardPlace;
    public float RewardSpaceNormal;
    public float RewardSpaceTap;
    public GameObject CandleLights;
    /// <summary>
    /// The dialog being shown; ChoiceNotFoundHandler falls back to its first choice.
    /// </summary>
    private Dialog_Holder CurrentDialog;
    public GameObject AuthorRoot;
    public UILabel AuthorLabel;

    /// <summary>
    /// One list per party member, in PartyManager.AllParty order, rebuilt by ShowChoices;
    /// DialogClicked searches it to name the member who owned the picked choice in the history log.
    /// </summary>
    private List<Choice_Holder>[] choicePerGuy;

    /// <summary>
    /// Maps each bubble's GameObject to the choice shown on it; ShowChoices clears it and keeps
    /// only the first mapping per object.
    /// </summary>
    private Dictionary<GameObject, Choice_Holder> ChoiceDic = new Dictionary<GameObject, Choice_Holder>();
    /// <summary>
    /// Caches the finished tooltip text per bubble so the placeholder expansion in DialogHover runs
    /// once per bubble per dialog; DialogClicked clears it. Skill and upgrade tooltips are rebuilt
    /// on every hover because those branches return before caching.
    /// </summary>
    private Dictionary<GameObject, string> ChoiceText = new Dictionary<GameObject, string>(6);

    private void Start()
    {

        // When the loading screen turns fully black, CloseHelper deactivates the panel and clears
        // its story text and reward icons, after CloseUI has tweened it away.
        LoadingCloudHandle.ScreenIsBlack += HandleLoadingAnimDone;
        // Clicking the author credit opens the current encounter's workshop page through
        // SteamHandle.
        UIEventListener.Get(AuthorLabel.gameObject).onClick += AuthorClicked;
    }

    private void OnDestroy()
    {
        // Paired with the subscription in Start so the static event stops calling into this
        // component once it is destroyed.
        LoadingCloudHandle.ScreenIsBlack -= HandleLoadingAnimDone;
    }


    private void Update()
    {
        // Holding C and pressing P prefixes the story label with the encounter name and dialog
        // index path and copies that string to the system clipboard through a TextEditor.
        if (Input.GetKey(KeyCode.C) && Input.GetKeyDown(KeyCode.P))
        {
            string encouterData = Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName + " : " + SaveGameManager.GetEncounterDialogIndexString();
            StoryLabel.text = encouterData + " : " + StoryLabel.text;
            var TE = new TextEditor();
            TE.content = new GUIContent(encouterData);
            TE.SelectAll();
            TE.Copy();
        }
    }

    public void OpenUI()
    {
        // Cancels any pending invoked CloseHelper so it cannot deactivate the panel that is being
        // reopened.
        CancelInvoke("CloseHelper");
        gameObject.SetActive(true);

        // Starts the panel above its open position so the tween below drops it down to
        // DialogOpenY.
        DialogRoot.transform.localPosition = new Vector3(0, 250, 0);

        const float moveTime = 1;
        // ShowRewardIcons waits until this time, so reward icons only start appearing once the
        // one-second drop has finished.
        DropDownEndTime = Time.time + moveTime;
        iTween.MoveTo(DialogRoot, iTween.Hash("islocal", true, "y", DialogOpenY, "time", moveTime, "easetype", iTween.EaseType.easeOutBounce));
        iTweenExtensions.ShakeRotation(DialogRoot, new Vector3(0, 0, shakeAmonth), shakeduration, shakedelay);

        UpdateResourceText();

        // Candle lights follow the current map's setting each time the panel opens.
        CandleLights.SetActive(BackgroundManager.CurrentMapHandle.UICandlesOn);

        // A null author hides the credit; otherwise the credit shows "by " followed by the author.
        if (Singleton<EncounterManager>.Instance.CurrentEncounter.Author == null)
        {
            AuthorRoot.SetActive(false);
        }
        else
        {
            AuthorRoot.SetActive(true);
            AuthorLabel.text = "by " + Singleton<EncounterManager>.Instance.CurrentEncounter.Author;
        }
    }

    public void CloseUI()
    {
        // Closing an already inactive panel does nothing.
        if (!gameObject.activeSelf)
            return;

        // Stops every coroutine on this component, including reward and bubble reveals, and raises
        // StopRewarIcons, which the reward loop checks between steps.
        StopAllCoroutines();
        StopRewarIcons = true;

        CloseAllDialogs();

        foreach (var item in DialogSprites)
        {
            // Relies on each bubble sprite sitting two levels below the object whose scale is
            // reset here.
            item.transform.parent.parent.localScale = Vector3.one;
        }

        // The panel stays active after this tween; CloseHelper deactivates it later.
        iTween.MoveTo(DialogRoot, iTween.Hash("islocal", true, "y", DialogCloseY, "time", 2f));

        // Discards rewards queued on EncounterManager so the next ShowRewardIcons run does not
        // show them.
        Singleton<EncounterManager>.Instance.RewardList.Clear();
    }

    private void HandleLoadingAnimDone()
    {
        CloseHelper();
    }

    private void CloseHelper()
    {
        // Runs when the loading screen is fully black: it clears the text, deactivates the panel
        // and destroys leftover reward icons.
        StoryLabel.text = string.Empty;
        gameObject.SetActive(false);

        RemoveRewardIcons();
    }

    public void UpdateResourceText()
    {
        // Refreshed by OpenUI and by each ShowDialog, so the counters reflect resources changed
        // between dialogs.
        Fragment.text = SingletonWithFullInspector<PartyManager>.Instance.Frag.ToString();
        Food.text = SingletonWithFullInspector<PartyManager>.Instance.Food.ToString();
        Dust.text = SingletonWithFullInspector<PartyManager>.Instance.Dust.ToString();
        Rune.text = SingletonWithFullInspector<PartyManager>.Instance.Rune.ToString();
    }

    private void DialogClicked(GameObject go)
    {
        // isClicked stays set until the next ShowDialog, so only the first click on a dialog is
        // acted on; clicks while paused are ignored and do not set it.
        if (PauseMenu.IsPaused || isClicked)
        {
            return;
        }

        isClicked = true;
        SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.BubbleGone);

        // Stays 0 in party-chooser mode, where every entry of choices is the same choice.
        int realIndex = 0;

        if (PartyChooserInAction)
        {
            // The chooser identifies the member by the bubble's icon. The sprite name must start
            // with the member's class name, split at camel-case boundaries and compared without
            // case, and the first matching member wins.
            var sprite = go.GetComponent<UI2DSprite>().sprite2D;

            foreach (var item in Party)
            {
                var className = item.Stats.ClassAsString.SplitCamelCase();
                if (sprite.name.StartsWith(className, StringComparison.InvariantCultureIgnoreCase))
                {
                    Singleton<EncounterManager>.Instance.CharPickedByDialog = item;
                    break;
                }
            }

            // Logs whichever character CharPickedByDialog holds at this point.
            string narratorHistory = Localization.Format("{0} was picked", Singleton<EncounterManager>.Instance.CharPickedByDialog.name);
            Singleton<HistoryHandle>.Instance.AddCombatLog(narratorHistory, true);
        }
        else
        {
            realIndex = GetChosenChoiceIndex(go);
        }

        // Hides both enemy speech bubbles, unhooks and resets all choice bubbles, and stops any
        // reward icons still being revealed before the choice is acted on.
        EnemyDialogRoot.gameObject.SetActive(false);
        EnemyDialogRootREV.gameObject.SetActive(false);

        CloseAllDialogs();

        ChoiceText.Clear();
        StopRewarIcons = true;

        // In normal mode realIndex comes from GetChosenChoiceIndex, which falls back to 0 when the
        // bubble or its choice cannot be found.
        Choice_Holder mychoice = choices[realIndex];

        if (!PartyChooserInAction)
        {
            // Names the first party member whose list from ShowChoices holds the chosen choice.
            for (int i = 0; i < choicePerGuy.Length; i++)
            {
                if (choicePerGuy[i].Contains(mychoice))
                {
                    string narratorHistory = Localization.Format("HistoryDecide", PartyManager.AllParty[i].name, mychoice.ToolTip);
                    Singleton<HistoryHandle>.Instance.AddCombatLog(narratorHistory, true);
                    break;
                }
            }
        }

        // Clears chooser state before ResponseClicked and DialogChoiceSelected run.
        PartyChooserInAction = false;
        Party = null;

        if (ResponseClicked != null)
        {
            ResponseClicked();
        }

        Singleton<EncounterManager>.Instance.DialogChoiceSelected(mychoice);
    }

    private void DialogHover(GameObject go, bool state)
    {
        // After a click, hovering no longer animates bubbles or shows tooltips.
        if (isClicked) return;

        // The roll animation runs even while paused; only the tooltip is held back.
        go.GetComponentInParent<Animator>().SetTrigger(state ? "rollOver" : "rollOut");

        if (state)
        {
            if (PauseMenu.IsPaused) return;

            if (PartyChooserInAction)
            {
                var sprite = go.GetComponent<UI2DSprite>().sprite2D;

                foreach (var item in Party)
                {
                    var className = item.Stats.ClassAsString.SplitCamelCase();
                    if (sprite.name.StartsWith(className, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // In chooser mode the tooltip is just the class name, matched the same way
                        // DialogClicked matches it.
                        MyToolTip.Show(className);
                        break;
                    }
                }
            }
            else
            {
                // Tooltip text is built once per bubble and then served from ChoiceText.
                if (!ChoiceText.ContainsKey(go))
                {
                    // Returns the first choice in ChoiceDic for an unknown object, or null when
                    // there are none, in which case no tooltip is shown.
                    var choice = GetChosenChoice(go);
                    if (choice == null)
                    {
                        return;
                    }

                    var txt = choice.ToolTip;

                    if (txt.StartsWith("{Skill_"))
                    {
                        // Strips the seven-character "{Skill_" prefix and the closing brace, so
                        // "{Skill_Fireball}" gives "Fireball"; that is looked up as an upgrade key
                        // and replaced by the power's name.
                        var powerName = txt.Substring(7, txt.Length - 7 - 1);
                        var power = PartyManager.GetPowerFromUpgradeKey(powerName);
                        txt = power.Name;
                        MyToolTip.Show(txt);
                        return;
                    }
                    else if (txt.StartsWith("{Upgrade_"))
                    {
                        // Splitting on '_' puts the class in the second field, which is matched
                        // against the classes of Player1 and Player2. The third and fourth fields
                        // and that player's current weapon name fill the Upgrade localization
                        // format.
                        var splited = txt.Split('_');
                        CharMainHandle charmainhandle = null;

                        if (SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.charClassNew.ToStringFast() == splited[1])
                        {
                            charmainhandle = SingletonWithFullInspector<PartyManager>.Instance.Player1;
                        }
                        else if (SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.charClassNew.ToStringFast() == splited[1])
                        {
                            charmainhandle = SingletonWithFullInspector<PartyManager>.Instance.Player2;
                        }
                        else
                        {
                            // A class matching neither player logs an error and shows the raw tag.
                            Debug.LogError(txt + "has invalid class type");
                            MyToolTip.Show(txt);
                            return;
                        }

                        txt = Localization.Format("Upgrade_{0}_{1}_{2}", charmainhandle.CurrentWeapon.WeaponName, splited[2], splited[3]);
                        MyToolTip.Show(txt);
                        return;
                    }
                    else
                    {
                        // Expands shortcut, assignment, variable, race and resource tags first; an
                        // empty result shows no tooltip and is not cached.
                        txt = ParseDictionary(txt);

                        if (txt.Length == 0)
                        {
                            return;
                        }

                        // A tooltip that opens with a bracketed name is either a special item,
                        // whose label gets wrapped in an NGUI color tag, or a named item whose
                        // name is cut off.
                        if (txt[0] == '[')
                        {
                            if (txt.StartsWith("[Special Item]"))
                            {
                                txt = txt.Replace("[Special Item]", "[C8FFB5][Special Item][-]");
                            }
                            else
                            {
                                // remove the item name
                                var endOfItemName = txt.IndexOf(']');
                                // "[Sword] A sharp blade" becomes "A sharp blade"; an empty char
                                // array passed to TrimStart trims whitespace.
                                if (endOfItemName != -1)
                                {
                                    txt = txt.Substring(endOfItemName + 1).TrimStart(new char[] { });
                                }
                            }
                        }

                        // Companion names are only filled in for companions that exist; a tag for
                        // a missing companion stays in the text.
                        if (SingletonWithFullInspector<PartyManager>.Instance.Companions.Count >= 1)
                        {
                            txt = txt.Replace("{companion_name_1}", SingletonWithFullInspector<PartyManager>.Instance.Companions[0].name);
                        }

                        if (SingletonWithFullInspector<PartyManager>.Instance.Companions.Count >= 2)
                        {
                            txt = txt.Replace("{companion_name_2}", SingletonWithFullInspector<PartyManager>.Instance.Companions[1].name);
                        }

                        var partyMembers = PartyManager.AllParty;

                        // {party1} is the first member of AllParty, {party2} the second, and so
                        // on.
                        for (int i = 0; i < partyMembers.Count; i++)
                        {
                            txt = txt.Replace("{party" + (i + 1) + "}", partyMembers[i].name);
                        }

                        ChoiceText.Add(go, txt);
                    }


                }
                MyToolTip.Show(ChoiceText[go]);
            }
        }
    }

    private void AuthorClicked(GameObject go)
    {
        Singleton<SteamHandle>.Instance.OpenCurrentEncountersWorkshopPage();
    }

    private string GetShortCut(string searchText)
    {
        // Picks a text for a shortcut key at random. Each entry pairs a text with a requirement
        // string, and entries with an empty requirement or whose whitespace-separated requirements
        // pass CheckRequirements are the candidates.
        if (EncounterDatabase.EncounterShortcuts.ContainsKey(searchText))
        {

            List<Pair<string, string>> list = EncounterDatabase.EncounterShortcuts[searchText];
            var accaptableShorts = list.Where(x => x.Second == string.Empty || EncounterManager.CheckRequirements(x.Second.Split(), false));
            var selected = MyExtensions.RandomItem(accaptableShorts);

            // When RandomItem yields null, the first entry's text is used regardless of its
            // requirements.
            if (selected == null)
            {
                Debug.LogError("Shortcut could not be selected mostly because all the shortcut choices had requirements and non of them are met right now. We will continue with the first shortcut. Please check the shortcut: " + searchText);
                return list.First().First;
            }
            else
            {
                return selected.First;
            }
        }

        // An unknown key is returned unchanged, so the key itself appears in the text.
        Debug.LogWarning("Encounter shortcuts does not have " + searchText);
        return searchText;
    }

    #region Choice Related

    // For choice click and choice hover event this returns the choicse which the sprite/gameobject is mapped to
    private Choice_Holder GetChosenChoice(GameObject go)
    {
        if (ChoiceDic.ContainsKey(go))
        {
            return ChoiceDic[go];
        }
        else if (ChoiceDic.Count != 0)
        {
            // Falls back to whichever entry the dictionary enumerates first.
            return ChoiceDic.First().Value;
        }
        else
        {
            Debug.LogError("We asked for a choice but choice dict was empty.");
            return null;
        }
    }

    // For choice click and choice hover event this returns the choicse which the sprite/gameobject is mapped to AND ASKS FOR ITS INDEX
    private int GetChosenChoiceIndex(GameObject go)
    {
        // A missing bubble and a choice absent from choices both yield index 0, the first choice.
        if (!ChoiceDic.ContainsKey(go))
        {
            Debug.LogError("Choice dic did not contain the key chosing the first option");
            return 0;
        }

        var choice = ChoiceDic[go];

        // Compares references, so the match is the exact instance that ShowChoices stored in
        // ChoiceDic.
        for (int i = 0; i < choices.Length; i++)
        {
            if (choices[i] == choice)
            {
                return i;
            }
        }

        Debug.LogError("Choice index was not found.");
        return 0;
    }

    #endregion


    #region Party Choosier
    IEnumerator ChoosePartyMember()
    {
        // Members with an entry in HasProtection are left out of the chooser; DialogClicked and
        // DialogHover search this list.
        Party = PartyManager.AllParty.Where(x => !SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(x)).ToList();

        float pitch = 0.8f;

        // Bubble i goes to slot i directly, so the chooser offers no more members than there are
        // DialogSprites.
        for (int i = 0; i < DialogSprites.Length && i < Party.Count; i++)
        {

            // Each bubble plays its appear animation and waits a frame. It is then moved beside
            // its character and given the class icon, and after 0.2 s it plays a sound whose pitch
            // starts at 0.8 and rises by 0.1 per bubble. Handlers are attached last, so a bubble
            // cannot be clicked before it has appeared.
            var anin = DialogSprites[i].GetComponentInParent<Animator>();
            anin.SetTrigger("appear");
            yield return null;

            SetChoiceToCharacter(i, Party[i]);
            DialogSprites[i].sprite2D = Singleton<EncounterManager>.Instance.GetDialogChoiceIcon(Party[i].Stats.charClassNew.ToStringFast().SplitCamelCase());
            yield return new WaitForSeconds(0.2f);
            SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.BubbleApear, pitch, 1);
            pitch += 0.1f;
            UIEventListener.Get(DialogSprites[i].gameObject).onClick += DialogClicked;
            UIEventListener.Get(DialogSprites[i].gameObject).onHover += DialogHover;
        }

    }

    #endregion

    #region Dialog Related

    /// <summary>
    /// End time of the OpenUI drop tween; ShowRewardIcons waits for it.
    /// </summary>
    float DropDownEndTime;
    /// <summary>
    /// The choices actually shown; click indices and ChoiceDic refer to these entries, and
    /// ShowChoices may resize the array and leave nulls in it.
    /// </summary>
    private Choice_Holder[] choices;
    /// <summary>
    /// Working copy of the dialog's choices after tag parsing and filtering, before the count cap.
    /// </summary>
    private Choice_Holder[] choicesWithOrder;
    /// <summary>
    /// Set by the first accepted click and cleared by ShowDialog.
    /// </summary>
    private bool isClicked = false;
    /// <summary>
    /// True while the bubbles stand for party members rather than choices.
    /// </summary>
    private bool PartyChooserInAction = false;
    private List<CharMainHandle> Party;

    public void ShowDialog(Dialog_Holder dialog)
    {
        // Resets the per-dialog click and chooser state.
        isClicked = false;
        PartyChooserInAction = false;
        CurrentDialog = dialog;

        UpdateResourceText();

        StoryLabel.text = string.Empty;

        // Turns literal backslash-n pairs into real newlines and fills the player and Steam name
        // tags before ParseDictionary sees the text.
        string formattedText = dialog.MainText.Replace(@"\n", "\n")
                                              .Replace("{steamID}", SteamHandle.PlayerName)
                                              .Replace("{player1}", SingletonWithFullInspector<PartyManager>.Instance.Player1.name)
                                              .Replace("{player2}", SingletonWithFullInspector<PartyManager>.Instance.Player2.name);

        var partyMembers = PartyManager.AllParty;

        for (int i = 0; i < partyMembers.Count; i++)
        {
            formattedText = formattedText.Replace("{party" + (i + 1) + "}", partyMembers[i].name);
        }

        formattedText = ParseDictionary(formattedText);

        string speakerText = null;
        string talker = null;

        // "{...}" separates story text from an enemy line. For "The gate creaks.{...}_2 Halt!" the
        // story is "The gate creaks." and the speaker part "_2 Halt!" picks the second enemy
        // (index 1), with "Halt!" as its line.
        if (formattedText.Contains("{...}"))
        {
            var split = formattedText.Split(new[] { "{...}" }, StringSplitOptions.RemoveEmptyEntries);
            formattedText = split[0];
            int index = 0;
            // RemoveEmptyEntries means a marker with nothing on one side gives a single piece; the
            // same text is then used as both story and speaker line, and the speaker index stays
            // 0.
            if (split.Length < 2)
            {
                Debug.LogError("{...} was used with no starter or finisher text!");
                speakerText = split[0].Trim();
            }
            else
            {
                speakerText = split[1];
                // A leading underscore selects the speaker: the word up to the first space,
                // newline or tab is either a one-based enemy number or an enemy's name. Without an
                // underscore, the first enemy speaks.
                if (speakerText[0] == '_')
                {
                    int indexOfSpace = speakerText.IndexOfAny(new char[] { ' ', '\n', '\t' });
                    string numberString;

                    if (indexOfSpace == -1)
                    {
                        numberString = speakerText.Substring(1);
                    }
                    else
                    {
                        numberString = speakerText.Substring(1, indexOfSpace - 1);
                    }

                    // A failed int.TryParse sets index to 0, so a name that matches no enemy falls
                    // back to the first enemy; a matched name takes the text after the first
                    // newline as the line.
                    if (!int.TryParse(numberString, out index))
                    {
                        // it might not be an index it can be a name
                        for (int i = 0; i < SingletonWithFullInspector<BattleSetter>.Instance.Enemies.Count; i++)
                        {
                            CharMainHandle item = SingletonWithFullInspector<BattleSetter>.Instance.Enemies[i];
                            if (item != null && item.name == numberString)
                            {
                                index = i;
                                speakerText = speakerText.Substring(speakerText.IndexOf('\n') + 1).Trim();
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Converts the one-based number to a list index and drops the underscore,
                        // the digits and the following space.
                        index--;
                        speakerText = speakerText.Substring(numberString.Length + 1).Trim(); //+1 to remove the space after _
                    }
                }
            }

            if (SingletonWithFullInspector<BattleSetter>.Instance.Enemies.Count != 0)
            {
                // Wraps the index into range: with three enemies, "_5" gives index 4 and then 1.
                index = index % SingletonWithFullInspector<BattleSetter>.Instance.Enemies.Count;
                var speaker = SingletonWithFullInspector<BattleSetter>.Instance.Enemies[index];
                if (speaker != null) // this guy might have died
                {
                    // The speaker's name with "NPC" removed is used only for the history line.
                    talker = speaker.name.Replace("NPC", string.Empty);
                    // Projects the enemy's position through the character camera to the screen and
                    // back out through the UI camera, so the bubble sits over the enemy on the UI
                    // layer.
                    var pos = CameraHandles.CharacterCamera.WorldToScreenPoint(speaker.transform.position);
                    pos = CameraHandles.UICamera.ScreenToWorldPoint(pos);
                    pos.z = 0;
                    speakerText = speakerText.Trim();

                    // where he is in the battlefield
                    if (pos.x > 0.5f)
                    {
                        // Enemies whose UI-space x is above 0.5 use EnemyDialogRoot and the rest
                        // use the REV root; the other label is blanked so only one line shows.
                        EnemyDialogRoot.transform.position = pos;
                        EnemyDialogLabel.text = speakerText;
                        EnemyDialogLabelREV.text = string.Empty;
                        EnemyDialogRoot.gameObject.SetActive(true);
                    }
                    else
                    {
                        EnemyDialogRootREV.transform.position = pos;
                        EnemyDialogLabelREV.text = speakerText;
                        EnemyDialogLabel.text = string.Empty;
                        EnemyDialogRootREV.gameObject.SetActive(true);
                    }

                }
                else
                {
                    Debug.LogError("Speaker to talk was not here did he die in battle?.");
                    EnemyDialogLabel.text = string.Empty;
                    EnemyDialogLabelREV.text = string.Empty;
                    EnemyDialogRoot.gameObject.SetActive(false);
                    EnemyDialogRootREV.gameObject.SetActive(false);
                }
            }
            else
            {
                Debug.LogError("Speaker to talk was not here did he die in battle?.");
                EnemyDialogLabel.text = string.Empty;
                EnemyDialogLabelREV.text = string.Empty;
                EnemyDialogRoot.gameObject.SetActive(false);
                EnemyDialogRootREV.gameObject.SetActive(false);
            }
        }
        else
        {
            EnemyDialogLabel.text = string.Empty;
            EnemyDialogLabelREV.text = string.Empty;
            EnemyDialogRoot.gameObject.SetActive(false);
            EnemyDialogRootREV.gameObject.SetActive(false);
        }


        // Appends to the label, which was emptied above, so the label holds just the expanded
        // story text.
        StoryLabel.text += formattedText.Trim();

        // Starts the reward reveal for every dialog, including one that hands off to another
        // screen below.
        StartCoroutine(ShowRewardIcons());

        // History entries are skipped while SaveGameManager.IsLoading is set.
        if (!SaveGameManager.IsLoading)
        {
            Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("HistoryNarator", StoryLabel.text), true);

            // speakerText stays null when there was no "{...}" marker, so no speaker line is
            // logged.
            if (speakerText != null)
            {
                Singleton<HistoryHandle>.Instance.AddCombatLog(string.Format("{0}: {1}", talker, speakerText), true);
            }
        }

        if (dialog.Choices != null && dialog.Choices.Length != 0)
        {
            // The first choice's tooltip can be a control tag that replaces the normal bubbles;
            // each handled tag returns before ShowChoices.
            string holderTT = dialog.Choices[0].ToolTip;

            if (holderTT == "{Chose_Party_Member}")
            {
                PartyChooserInAction = true;
                // Four copies of the same choice mean any realIndex in DialogClicked resolves to
                // it; the picked character is reported through CharPickedByDialog instead.
                choices = new[] { dialog.Choices[0], dialog.Choices[0], dialog.Choices[0], dialog.Choices[0] };

                ShowDialogRoutine = StartCoroutine(ChoosePartyMember());
                return;
            }
            else if (holderTT.StartsWith("{Trade_", StringComparison.InvariantCultureIgnoreCase))
            {
                // The shop type is the text between "{Trade_" and the first "}", so
                // "{Trade_Smith}" gives "Smith". Without a closing brace the code logs an error
                // and falls through to the normal choice display.
                int idx = holderTT.IndexOf('}');

                if (idx < 0)
                {
                    Debug.LogError("{Trade_ does not have a closing }");
                }
                else
                {
                    string shopType = holderTT.Substring(7, idx - 7);
                    // When the shop finishes, the callback submits the first choice as if it had
                    // been clicked; the companion and upgrade screens below do the same.
                    Singleton<UIManager>.Instance.Trade.SetUpShop(shopType, delegate()
                    {
                        Singleton<EncounterManager>.Instance.DialogChoiceSelected(dialog.Choices[0]);
                    });
                    return;
                }
            }
            else if (holderTT.StartsWith("{CompanionSelect}", StringComparison.InvariantCultureIgnoreCase))
            {
                Singleton<UIManager>.Instance.CompanionSelect.SelectCompanion(delegate()
                {
                    Singleton<EncounterManager>.Instance.DialogChoiceSelected(dialog.Choices[0]);
                });
                return;
            }
            else if (holderTT.StartsWith("{Upgrade_", StringComparison.InvariantCultureIgnoreCase))
            {
                Singleton<UIManager>.Instance.UpgradeMaster.SetUpUpgrades(delegate()
                {
                    Singleton<EncounterManager>.Instance.DialogChoiceSelected(dialog.Choices[0]);
                });

                return;
            }
        }

        // Reached whenever no control tag took over; the chooser branch has already returned, so
        // this flag is false here.
        if (!PartyChooserInAction)
        {
            choicesWithOrder = dialog.Choices.ToArray();

            var currentEncounter = Singleton<EncounterManager>.Instance.CurrentEncounter;

            for (int i = 0; i < choicesWithOrder.Length; i++)
            {
                choicesWithOrder[i] = choicesWithOrder[i].ParseTagChoice(currentEncounter);
            }

            // Keeps only choices whose requirements pass for the current encounter and whose
            // hidden prerequisites pass.
            choicesWithOrder = choicesWithOrder.Where(x => EncounterManager.CheckRequirements(x.Requirements, false, Singleton<EncounterManager>.Instance.CurrentEncounter) && EncounterManager.ChoiceHiddenPreqCheck(x)).ToArray();

            var randomChoices = choicesWithOrder.Where(x => x.type == ChoiceTypes.Random3).ToArray();
            // All Random3 choices are replaced by up to three of them picked at random, placed
            // after the other choices.
            if (randomChoices.Length != 0)
            {
                choicesWithOrder = choicesWithOrder.Where(x => x.type != ChoiceTypes.Random3).Concat(randomChoices.GetRandomXItems(3)).ToArray();
            }

            var sailChoices = choicesWithOrder.Where(x => x.type == ChoiceTypes.Sail).ToArray();

            // Sail choices always come last and are never cut; the other choices are limited to 4
            // with one party member, or 6 otherwise, minus the Sail count. With two members, two
            // Sail choices and seven others, four others are kept and then the two Sail choices.
            choices = choicesWithOrder.Where(x => x.type != ChoiceTypes.Sail).Take((PartyManager.AllParty.Count == 1 ? 4 : 6) - sailChoices.Length).Concat(sailChoices).ToArray();

            // With nothing left, ChoiceNotFoundHandler replaces choices with the dialog's first
            // choice, stripped of its requirements.
            if (choices.Length == 0)
            {
                ChoiceNotFoundHandler();
            }

            try
            {
                // Exceptions while building bubbles are logged and sent through
                // ParseHandle.SendError instead of propagating.
                ShowChoices();
            }
            catch (Exception E)
            {
                string errorText = "ShowChoices had exception: " + E;
                Debug.LogError(errorText);
                ParseHandle.SendError(errorText);
            }
        }
    }

    /// <summary>
    /// Holds the bubble coroutine started by ShowChoices or the chooser so CloseAllDialogs can stop
    /// it.
    /// </summary>
    private Coroutine ShowDialogRoutine;

    // this adds the body text with the variables and shortcuts
    private string ParseDictionary(string mainText)
    {
        // ", " and "!" and other characters can follow the dictionaries that's why we don't use EndsWith
        if (mainText.Contains("{"))
        {
            // A leading "{Tag_...}" marker is cut off up to its first closing brace.
            if (mainText.StartsWith("{Tag_"))
            {
                mainText = mainText.Substring(mainText.IndexOf('}') + 1);
            }

            // Expansion order matters: race and resource tags come first, then {d_}, then {ass_},
            // which stores values, then {var_}, which can read values stored by an {ass_} earlier
            // in the same text.
            mainText = ReplaceRacePlaceHolders(mainText);
            mainText = ReplaceResources(mainText);

            // Each tag loop stops after 50 passes.
            int count = 0;
            // {d_shortcut}
            while (mainText.Contains("{d_") && count < 50)
            {
                count++;
                int index = mainText.IndexOf("{d_");
                int endIndex = mainText.IndexOf('}', index);
                var copments = mainText.Substring(index + 3, endIndex - index - 3);

                // Replace swaps every copy of this tag, so repeats of the same {d_} tag in one
                // text get the same random pick.
                var answer = GetShortCut(copments);

                mainText = mainText.Replace("{d_" + copments + "}", answer);
            }

            count = 0;

            // {ass_key_shortcut}
            while (mainText.Contains("{ass") && count < 50)
            {
                int startIndex = mainText.IndexOf("{ass");

                // {ass&setlocal means assshortcut would be added to local memory once the assignment is
                bool needSetLocal = false;
                // In "{ass&setlocal_key_sc}" the nine characters "&setlocal" are removed, leaving
                // "{ass_key_sc}", and the resolved value is later also set as an encounter
                // variable.
                if (mainText.Substring(startIndex).StartsWith("{ass&setlocal", StringComparison.InvariantCultureIgnoreCase))
                {
                    needSetLocal = true;
                    mainText = mainText.Substring(0, startIndex + 4) + mainText.Substring(startIndex + 13);
                }

                count++;
                int endIndex = mainText.IndexOf('}', startIndex);
                // For "{ass_home_island}" the argument is "home_island", giving key "home" and
                // shortcut "island". Exactly two parts are required, so neither part may contain
                // an underscore; otherwise the loop stops and the tag stays.
                var stringArg = mainText.Substring(startIndex + 5, endIndex - startIndex - 5);
                var splited = stringArg.Split(new[] { '_' });

                if (splited.Length != 2)
                {
                    Debug.LogError("{ass_ argument size is wrong! {ass_key_shortcut} should be it!");
                    break;
                }

                var key = splited[0];
                var shortCut = splited[1];
                var resultShortCut = GetShortCut(shortCut);

                // The chosen text is saved in KeywordDic under the key, replacing any earlier
                // value, so {var_key} tags in this text or in later dialogs print it.
                if (SaveGameManager.Data.KeywordDic.ContainsKey(key))
                {
                    SaveGameManager.Data.KeywordDic[key] = resultShortCut;
                }
                else
                {
                    SaveGameManager.Data.KeywordDic.Add(key, resultShortCut);
                }

                // do not parse recursively (if we do {ass_key_{ass_key2_random}} contains beach {var_key} not {ass_key_beach} )
                mainText = mainText.Replace("{ass_" + stringArg + "}", resultShortCut);

                if (needSetLocal)
                {
                    // The picked text itself becomes the encounter variable's name, set with the
                    // arguments false and 1.
                    SaveGameManager.SetEncounterVariable(resultShortCut, false, 1);
                }

            }

            count = 0;

            // {var_key}
            while (mainText.Contains("{var_") && count < 50)
            {
                count++;
                int index = mainText.IndexOf("{var_");
                int endIndex = mainText.IndexOf('}', index);
                var keyInDictionary = mainText.Substring(index + 5, endIndex - index - 5);

                // A key that was never assigned prints "Not assigned : " followed by the key in
                // place of the tag.
                if (SaveGameManager.Data.KeywordDic.ContainsKey(keyInDictionary))
                {
                    mainText = mainText.Replace("{var_" + keyInDictionary + "}", SaveGameManager.Data.KeywordDic[keyInDictionary]);
                }
                else
                {
                    mainText = mainText.Replace("{var_" + keyInDictionary + "}", "Not assigned : " + keyInDictionary);
                }
            }
        }

        return mainText;
    }

    private void ChoiceNotFoundHandler()
    {
        Debug.LogError("There was no choice left enabling the first one!");
        // Shows the dialog's first choice regardless of its requirements, so the player always has
        // a bubble to click.
        var chce = CurrentDialog.Choices[0].ParseTagChoice(Singleton<EncounterManager>.Instance.CurrentEncounter);
        chce.Requirements = new string[] { };
        choices = new[] { chce };

        // When the encounter was forced from the builder, the report below is skipped.
        if (GameSettings.ForceEncounterFromBuilder)
        {
            return;
        }

        try
        {
            // Falls back to the operating system user name when no Steam name is set.
            var playerName = SteamHandle.PlayerName ?? Environment.UserName;

            // Reports the stuck dialog as an "EmptyChoices" object holding the encounter name,
            // player name, both player classes, the dialog index path and the encounter variables
            // serialized to XML.
            var parseObject = new ParseObject("EmptyChoices");
            parseObject["EncounterName"] = Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName;
            parseObject["User"] = playerName;
            parseObject["Player1"] = SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.ClassAsString;
            parseObject["Player2"] = SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.ClassAsString;
            parseObject["Dialog_Path"] = SaveGameManager.GetEncounterDialogIndexString();

            using (var writer = new StringWriter())
            {
                var varaibles = SaveGameManager.EncounterVariables;
                var xmlSerializer = new XmlSerializer(varaibles.GetType());
                xmlSerializer.Serialize(writer, varaibles);
                var xmlString = writer.ToString();

                parseObject["EncounterVars"] = xmlString;
            }

            // SaveAsync is started and not awaited; exceptions thrown while building the report
            // are printed and swallowed.
            parseObject.SaveAsync();
        }
        catch (Exception E)
        {
            print("ChoiceNotFoundHandler : " + E.ToString());
        }
    }

    private const float DropDuration = 1f;

    private void CloseAllDialogs()
    {
        // Parks every attach point at local x 2400.
        for (int i = 0; i < DialogCharAttachs.Length; i++)
        {
            DialogCharAttachs[i].localPosition = new Vector3(2400, 0, 0);
        }

        for (int i = 0; i < DialogSprites.Length; i++)
        {
            // Removing a handler that is not attached has no effect, so every bubble can be
            // cleared here whatever state it is in.
            UIEventListener.Get(DialogSprites[i].gameObject).onClick -= DialogClicked;
            UIEventListener.Get(DialogSprites[i].gameObject).onHover -= DialogHover;
            var anin = DialogSprites[i].GetComponentInParent<Animator>();
            // Clears pending triggers so a bubble does not replay an old appear or roll animation
            // when it is next shown.
            anin.ResetTrigger("appear");
            anin.ResetTrigger("rollOver");
            anin.ResetTrigger("rollOut");
        }

        foreach (var item in DialogFX)
        {
            item.enableEmission = false;
        }

        // Stops a bubble reveal in progress so no more bubbles appear or gain handlers.
        if (ShowDialogRoutine != null)
        {
            StopCoroutine(ShowDialogRoutine);
            ShowDialogRoutine = null;
        }
    }

    /// <summary>
    /// Checked by the reward loop between steps; CloseUI and DialogClicked set it to cut the reveal
    /// short.
    /// </summary>
    bool StopRewarIcons;
    private const float DelayBetweenRewards = .15f;
    private const float FXToSpawnDelay = 0.15f;
    /// <summary>
    /// Played with a random pitch as each reward box appears.
    /// </summary>
    public AudioClip OtherSFX;

    IEnumerator ShowRewardIcons()
    {
        StopRewarIcons = false;

        RemoveRewardIcons();
        // Keeps a reference to EncounterManager's list, which is swapped for a fresh one below, so
        // rewards added after that point go to the next dialog.
        var RewardList = Singleton<EncounterManager>.Instance.RewardList;

        var givenRewardCount = 0;
        for (int i = 0; i < Singleton<EncounterManager>.Instance.ResourceRewards.Length; i++)
        {
            // Each nonzero resource delta becomes a reward: 5 food gives a Positive "+5 Food" and
            // -3 gives a Negative "-3 Food". Priorities count down from 20 in ResourceTypes order.
            var count = Singleton<EncounterManager>.Instance.ResourceRewards[i];
            if (count != 0)
            {
                var Type = ((ResourceTypes)i).ToString();

                RewardList.Add(new DialogRewardBox.RewardHolder(count > 0 ? DialogRewardBox.DialogRewardType.Positive : DialogRewardBox.DialogRewardType.Negative, string.Format("{0}{1} {2}", count > 0 ? "+" : string.Empty, count, Type), Singleton<EncounterManager>.Instance.DialogChoiceDic.GetOrDefault(Type.ToLower(), null), Mathf.Abs(count), 20 - givenRewardCount++, null));
            }
        }
        // Sorted by descending MyPriority, so higher-priority rewards are revealed first.
        RewardList.Sort(delegate(DialogRewardBox.RewardHolder x, DialogRewardBox.RewardHolder y) { return y.MyPriority.CompareTo(x.MyPriority); });
        Singleton<EncounterManager>.Instance.RewardList = new List<DialogRewardBox.RewardHolder>();

        // Zeroed so the same resource deltas are not shown again.
        for (int i = 0; i < Singleton<EncounterManager>.Instance.ResourceRewards.Length; i++)
        {
            Singleton<EncounterManager>.Instance.ResourceRewards[i] = 0;
        }

        // Waits for the drop tween to finish; if that time has already passed, the wait is zero or
        // negative.
        yield return new WaitForSeconds(DropDownEndTime - Time.time);

        float LastX = 0;

        for (int i = 0; i < RewardList.Count && !StopRewarIcons; i++)
        {
            var reward = RewardList[i];

            Transform FX = null;
            // Picks the effect by reward type: green for Positive, red for Negative, the quest
            // effect for Quest, and the unlock effect for any other type.
            if (reward.Type == DialogRewardBox.DialogRewardType.Positive)
            {
                FX = RewardFXGreen.Spawn();
            }
            else if (reward.Type == DialogRewardBox.DialogRewardType.Negative)
            {
                FX = RewardFXRed.Spawn();
            }
            else if (reward.Type == DialogRewardBox.DialogRewardType.Quest)
            {
                FX = RewardFXQuest.Spawn();
            }
            else
            {
                FX = RewardFXUnlock.Spawn();
            }

            var SpawnPos = new Vector3(LastX, 0);

            FX.SetParent(RewardPlace, false);
            FX.localPosition = SpawnPos;

            // Each effect plays 0.15 s before its box spawns on the same spot; if the reveal was
            // stopped in the meantime, the effect stays but no box follows.
            yield return new WaitForSeconds(FXToSpawnDelay);

            if (!StopRewarIcons)
            {
                var spawned = RewardPref.Spawn();
                spawned.SetItUp(reward);
                spawned.transform.SetParent(RewardPlace, false);
                spawned.transform.localPosition = SpawnPos;

                // Sets the next icon's offset: neighbours whose priorities differ by less than 2
                // are RewardSpaceNormal apart, others RewardSpaceTap apart. Resource rewards with
                // priorities 20 and 19 use the normal spacing; 20 and 15 use the other.
                if (i < RewardList.Count - 1)
                {
                    if (Mathf.Abs(reward.MyPriority - RewardList[i + 1].MyPriority) < 2)
                    {
                        LastX += RewardSpaceNormal;
                    }
                    else
                    {
                        LastX += RewardSpaceTap;
                    }
                }

                // Each revealed reward's tooltip also goes into the history log.
                Singleton<HistoryHandle>.Instance.AddCombatLog(reward.Tooltip, true);

                NGUITools.PlaySoundWithRandomPitch(OtherSFX, 1);
                yield return new WaitForSeconds(FXToSpawnDelay);
            }
        }
    }

    private void RemoveRewardIcons()
    {
        // Destroys every child of RewardPlace, boxes and effects alike.
        for (int i = RewardPlace.childCount - 1; i >= 0; i--)
        {
            Destroy(RewardPlace.GetChild(i).gameObject);
        }
    }

    private string ReplaceRacePlaceHolders(string text)
    {
        // Race tags stay unexpanded when there is no current player island.
        if (MapGenerator.CurrentPlayerIsland == null)
            return text;

        var race = MapGenerator.CurrentPlayerIsland.RaceInside;
        // "{a_race}" ends with its brace, so replacing it first does not touch "{a_races}" or
        // "{a_racen}".
        return text.Replace("{a_race}", race.ToStringFast())
                     .Replace("{a_races}", race.GetPlural())
                     .Replace("{a_racen}", race.GetAdjective());
    }

    private string ReplaceResources(string text)
    {
        // Each tag gives the large, medium or small pay amount configured in GameSettings for
        // Food, Frag, Dust or Rune.
        return text.Replace("{Food_L}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Food].Large.ToString())
                    .Replace("{Food_M}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Food].Medium.ToString())
                    .Replace("{Food_S}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Food].Small.ToString())

                    .Replace("{Frag_L}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Frag].Large.ToString())
                    .Replace("{Frag_M}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Frag].Medium.ToString())
                    .Replace("{Frag_S}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Frag].Small.ToString())

                    .Replace("{Dust_L}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Dust].Large.ToString())
                    .Replace("{Dust_M}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Dust].Medium.ToString())
                    .Replace("{Dust_S}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Dust].Small.ToString())

                    .Replace("{Rune_L}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Rune].Large.ToString())
                    .Replace("{Rune_M}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Rune].Medium.ToString())
                    .Replace("{Rune_S}", SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[ResourceTypes.Rune].Small.ToString());
    }

    private void ShowChoices()
    {
        //choices may be away of dialog holders so that is resized to DialogMax
        ChoiceDic.Clear();

        // With more than one choice, the array is resized to the attach-point count and the first
        // Vanish choice is moved to its end, so it is given to a member after every other choice.
        // For example, with three choices, the Vanish one at index 0 and eight attach points,
        // index 0 takes the new empty last entry, index 7 gets the Vanish choice, and the null
        // entries are skipped below.
        if (choices.Length != 1)
        {

            for (int i = 0; i < choices.Length; i++)
            {
                if (choices[i].type == ChoiceTypes.Vanish)
                {
                    Choice_Holder vanishChoice = choices[i];
                    Array.Resize<Choice_Holder>(ref choices, DialogCharAttachs.Length);
                    var lastIndex = choices.Length - 1;

                    if (i < choices.Length)
                    {
                        choices[i] = choices[lastIndex];
                    }

                    choices[lastIndex] = vanishChoice;

                    break;
                }
            }
        }

        var partyMembers = PartyManager.AllParty;

        // One list per party member, rebuilt for every dialog.
        choicePerGuy = new List<Choice_Holder>[partyMembers.Count];

        var unspecificChoices = new List<Choice_Holder>();


        for (int i = 0; i < choicePerGuy.Length; i++)
        {
            choicePerGuy[i] = new List<Choice_Holder>();
        }

        for (int i = 0; i < choices.Length; i++)
        {
            var item = choices[i];

            // This means we are not checking this i.e dialog not having enough choices to fill the choice event.
            if (item == null)
                continue;

            bool assigned = false;

            // Assigns a choice to a member by its first usable requirement. "c_" names a class and
            // assigns the choice to the first member of that class; "t_" names a trait and assigns
            // it to the first member who has that trait. Surrounding parentheses are trimmed, and
            // names that do not parse as the enum are skipped.
            for (int j = 0; j < item.Requirements.Length && !assigned; j++)
            {
                string requirement = item.Requirements[j].Trim(new[] { '(', ')' });

                if (requirement.StartsWith("c_"))
                {
                    var classBeheaded = requirement.Substring(2);
                    AnimatedClassType parsedEnum;

                    if (!Enum<AnimatedClassType>.TryParse(classBeheaded, out parsedEnum, true))
                        continue;

                    for (int k = 0; k < partyMembers.Count; k++)
                    {
                        if (partyMembers[k].Stats.charClassNew == parsedEnum)
                        {
                            choicePerGuy[k].Add(item);
                            assigned = true;
                            break;
                        }
                    }
                }
                else if (requirement.StartsWith("t_"))
                {
                    var traitBeheaded = requirement.Substring(2);
                    Traits parsedEnum;
                    if (!Enum<Traits>.TryParse(traitBeheaded, out parsedEnum, true))
                        continue;


                    for (int k = 0; k < partyMembers.Count; k++)
                    {
                        if (partyMembers[k].Stats.TraitList.ContainsKey(parsedEnum))
                        {
                            choicePerGuy[k].Add(item);
                            assigned = true;
                            break;
                        }
                    }
                }
            }

            if (!assigned)
            {
                unspecificChoices.Add(item);
            }
        }

        // Choices without a usable requirement all go to the only member, or alternate between the
        // first two members, each going to whichever has fewer so far, with the first member
        // winning a tie. If member 0 already holds one class choice and member 1 none, the next
        // two go to member 1 and then to member 0.
        if (choicePerGuy.Length == 1)
        {
            choicePerGuy[0].AddRange(unspecificChoices);
        }
        else
        {
            foreach (var item in unspecificChoices)
            {
                if (choicePerGuy[0].Count <= choicePerGuy[1].Count)
                {
                    choicePerGuy[0].Add(item);
                }
                else
                {
                    choicePerGuy[1].Add(item);
                }
            }
        }

        // True when the first member stands lower (smaller local y) than the second; it decides
        // which member takes slots from the end of the placement list.
        var changeLeft = partyMembers.Count > 1 && partyMembers[0].transform.localPosition.y < partyMembers[1].transform.localPosition.y;


        // Slots are handed out from this list: one member takes them from the front (0, 1, 2, ...)
        // and the other from the back (5, 7, 4, ...), so their bubbles never share a slot. With
        // two choices each and changeLeft false, member 0 gets slots 0 and 1 and member 1 gets 5
        // and 7.
        List<int> placements = new List<int> { 0, 1, 2, 3, 6, 4, 7, 5 };


        // Pairs of (slot, party index) in placement order, consumed by ShowDialogsAction.
        List<Pair<int, int>> ChoiceShowIndexList = new List<Pair<int, int>>();

        for (int k = 0; k < choicePerGuy.Length; k++)
        {
            var myChoices = choicePerGuy[k];
            if (myChoices == null)
                continue;

            foreach (var item in myChoices)
            {
                int tmpIndex = 0;
                // 0 and 1 must match party arragement
                if ((!changeLeft && k == 1) || (changeLeft && k == 0))
                {
                    tmpIndex = placements.Last();
                    placements.RemoveAt(placements.Count - 1);
                }
                else
                {
                    tmpIndex = placements.First();
                    placements.RemoveAt(0);
                }

                var sprite = DialogSprites[tmpIndex];
                ChoiceShowIndexList.Add(new Pair<int, int>(tmpIndex, k));
                string icon = item.IconName;

                // for new powers
                if (icon.StartsWith("{Skill_"))
                {
                    // Uses the same "{Skill_...}" parsing as the tooltip, so the power's own icon
                    // replaces a dialog icon.
                    var powerName = icon.Substring(7, icon.Length - 7 - 1);
                    var power = PartyManager.GetPowerFromUpgradeKey(powerName);
                    sprite.sprite2D = power.PowerIcon;
                }
                else
                {
                    sprite.sprite2D = Singleton<EncounterManager>.Instance.GetDialogChoiceIcon(icon);
                }

                // Defaults are a white spine, a dark grey sprite and no particles;
                // requirement-bound and enhancement choices override these.
                var SpineColor = Color.white;
                sprite.color = new Color(0.38039216f, 0.38039216f, 0.38039216f);

                var particle = DialogFX[tmpIndex];
                particle.enableEmission = false;

                // Choices bound to a class or trait get their own sprite, spine and particle
                // colors.
                if (item.Requirements.Any(x => x.StartsWith("t_") || x.StartsWith("c_")))
                {
                    SpineColor = new Color(0.76862746f, 0.7176471f, 0);//(196-183-0)
                    sprite.color = new Color(0.44705883f, 0.39607844f, 0);//(114-101-0)
                    particle.enableEmission = true;
                    particle.startColor = new Color(1, 0.6431373f, 0, 0.22745098f); //(255-164-0-58)
                }
                else if (item.Dialogs != null && item.Dialogs.Length == 1)
                {
                    // A choice that leads to a single dialog whose only choice opens a trade,
                    // companion select or upgrade screen is marked as an enhancement and colored
                    // differently.
                    Dialog_Holder parsed = Singleton<EncounterManager>.Instance.ParseGotoInDailog(item.Dialogs[0], false);

                    if (parsed.Choices != null && parsed.Choices.Length == 1)
                    {
                        var choiceToolTip = parsed.Choices[0].ToolTip;


                        var isEnhancement = false;

                        if (choiceToolTip.StartsWith("{Trade_", StringComparison.InvariantCultureIgnoreCase))
                        {
                            isEnhancement = true;
                        }
                        else if (choiceToolTip.StartsWith("{CompanionSelect}", StringComparison.InvariantCultureIgnoreCase))
                        {
                            isEnhancement = true;
                        }
                        else if (choiceToolTip.StartsWith("{Upgrade_", StringComparison.InvariantCultureIgnoreCase))
                        {
                            isEnhancement = true;
                        }

                        if (isEnhancement)
                        {
                            SpineColor = new Color(0, 0.73333335f, 0.76862746f);//(0-187-196)
                            sprite.color = new Color(0.003921569f, 0, 0.18431373f);//(1-0-47)
                            particle.enableEmission = true;
                            particle.startColor = new Color(0, 1, 0.8235294f, 0.22745098f);//(0-255-210-58)
                        }
                    }
                }

                // Colors every child of the attach point's first child with the spine color.
                var spine1 = DialogCharAttachs[tmpIndex].GetChild(0);
                for (int i = 0; i < spine1.childCount; i++)
                {
                    spine1.GetChild(i).GetComponent<UI2DSprite>().color = SpineColor;
                }

                if (!ChoiceDic.ContainsKey(sprite.gameObject))
                {
                    ChoiceDic.Add(sprite.gameObject, item);
                }
            }
        }

        // The coroutine reveals the bubbles one by one and hooks their handlers as it goes.
        ShowDialogRoutine = StartCoroutine(ShowDialogsAction(ChoiceShowIndexList));
    }

    /// <summary>
    /// Follows the same reveal sequence as the party chooser, in ChoiceShowIndexList order, moving
    /// each bubble beside the member whose index is stored in Second.
    /// </summary>
    IEnumerator ShowDialogsAction(List<Pair<int, int>> ChoiceShowIndexList)
    {
        float pitch = 0.8f;
        var partyMembers = PartyManager.AllParty;

        foreach (var ChooserIndex in ChoiceShowIndexList)
        {
            int panelIndex = ChooserIndex.First;
            var sprite = DialogSprites[panelIndex];

            Animator anin = sprite.GetComponentInParent<Animator>();
            anin.SetTrigger("appear");
            yield return null;

            SetChoiceToCharacter(panelIndex, partyMembers[ChooserIndex.Second]);

            yield return new WaitForSeconds(0.2f);

            SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.BubbleApear, pitch, 1);
            pitch += 0.1f;

            UIEventListener.Get(sprite.gameObject).onClick += DialogClicked;
            UIEventListener.Get(sprite.gameObject).onHover += DialogHover;
        }
    }


    private void SetChoiceToCharacter(int ChoiceIndex, CharMainHandle chr)
    {
        // Maps the world position to a screen point through the character camera and back to a
        // world point through the UI camera, then sets z to 0.
        var vec = CameraHandles.UICamera.ScreenToWorldPoint(CameraHandles.CharacterCamera.WorldToScreenPoint(chr.transform.position));
        vec.z = 0;
        DialogCharAttachs[ChoiceIndex].transform.position =  vec;
    }
    #endregion
}
