/*
 * Sets up each battle on the hex grid. Once HexManager reports the grid is built, it places the
 * player party, then starts a quick battle or loads a forced encounter, a saved game or the
 * opening portal encounter. Enemy names are queued through SetNewBattle, where an underscore
 * suffix carries per-enemy placement and behaviour commands. ShowEnemies later spawns them,
 * applies those commands, moves speakers, adds random traits, scales health by the encountered
 * ship, sets neutrals and saves. Enemies, Neturals, EnemiesCharacters and SpecialPosList are
 * shared between these steps, and RemoveSummonedEnemies tears the spawned characters down again.
 */
using UnityEngine;
using System.Collections.Generic;
using Google2u;
using AnimationOrTween;
using System.Linq;
using FullInspector;
public class BattleSetter :  SingletonWithFullInspector<BattleSetter> {

    /// <summary>
    /// Each pair is a class and a weapon index; SetPlayers uses the weapon index only for the first
    /// two entries.
    /// </summary>
    [InspectorComment("Don't put more than 7 characters per team!!")]
    public List<Pair<AnimatedClassType, int>> PlayerCharacters;

    [HideInInspector]
    public List<CharMainHandle> Enemies{get;private set;}
    /// <summary>
    /// Enemy class names for the next ShowEnemies, with any underscore commands already stripped by
    /// AddEnemyByName; an entry's position is the key used in SpecialPosList and for speakers.
    /// </summary>
    [HideInInspector]
    public List<string> EnemiesCharacters;
    /// <summary>
    /// Party handed over from elsewhere; SetPlayers uses it instead of spawning new characters and
    /// then sets it back to null, so it is consumed once.
    /// </summary>
    public static List<CharMainHandle> StaticPlayersSpawned;
    /// <summary>
    /// Spawned enemies that act as neutral; each is also in Enemies, but is taken out of the turn
    /// order and given the Neutral side.
    /// </summary>
    public List<CharMainHandle> Neturals;

    /// <summary>
    /// Number of random monster traits handed out on the next full ShowEnemies; it is reset to 0
    /// afterwards.
    /// </summary>
    [HideInInspector]
    public int NumberOfMonsterTraits = 0;

    /// <summary>
    /// Raised at the end of ShowEnemies, only in a full setup: not while a save is loading and not
    /// in a quick battle.
    /// </summary>
    public static event EventManager.EventHandler EnemiesSpawned;
    public bool UseAI
    {
        get { return true; }
    }
    public bool UseAIForBothSides
    {
        get { return false; }
    }

    /// <summary>
    /// One-shot flag: the next full ShowEnemies adds enemy clones of the party and clears it.
    /// </summary>
    public bool ClonePlayersOnNextSummon = false;

    /// <summary>
    /// Commands parsed from enemy names, keyed by the enemy's index in EnemiesCharacters; null when
    /// no name had an underscore, and reset to null at the end of a full ShowEnemies.
    /// </summary>
    List<Pair<int, string[]>> SpecialPosList;
    /// <summary>
    /// Subscribes to grid creation so the party is placed only after the hexes exist; OnDestroy
    /// removes the same handler.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        Enemies = new List<CharMainHandle>(6);
        Neturals = new List<CharMainHandle>();
        EnemiesCharacters = new List<string>();
        HexManager.HexCreationDone += HexIsDone;
    }
    /// <summary>
    /// Players are placed synchronously first; the battle or encounter start follows 0.1 seconds
    /// later through Invoke, which looks the method up by its name string, so renaming
    /// StartQuickBattle or LoadPortalOrForceQuest breaks the call without a compile error.
    /// </summary>
    void HexIsDone()
    {
        SetPlayers();

        if (Singleton<GameSettings>.Instance.QuickBattle) {


            Invoke("StartQuickBattle", .1f);
        }
        else
        {
            
            // Outside quick battles any queued enemy names are dropped before the encounter loads.
            EnemiesCharacters.Clear();

            Invoke("LoadPortalOrForceQuest", .1f);
            
        }



    }

    void OnDestroy()
    {
        HexManager.HexCreationDone -= HexIsDone;
    }

    /// <summary>
    /// Picks what a non-quick game opens with, in priority order: a forced encounter from settings,
    /// then a saved game, then either the map when the intro is skipped or a portal encounter.
    /// </summary>
    void LoadPortalOrForceQuest() {
        if (Singleton<GameSettings>.Instance.ForceEncounter) {
            // Names are lowercased on both sides, so the setting's case does not matter; an
            // unknown name is logged and the saved-game and intro path below runs instead.
            string enc = Singleton<GameSettings>.Instance.EncounterName.ToLower();

            Encounter_Holder eh = EncounterDatabase.AllEncounters.FirstOrDefault(x => x.EncounterName.ToLower()== enc);
            if (eh == null)
            {
                Debug.LogError("Debug encounter data is given incorrectly! - " + enc);
            }
            else
            {
                if(eh.Requirements!=null){
                    foreach(string req in eh.Requirements){
                        // Parentheses around a requirement are trimmed, and one starting with m_
                        // names a flora type: (m_Name) becomes m_Name and the text after m_ is
                        // parsed into CurrentFlora. The first requirement that parses ends the
                        // loop.
                        string reque = req.Trim(new char[] { '(', ')' });
                        if (MyExtensions.StartsWith(reque,"m_",true)){
                            if (Enum<FloraTypes>.TryParse(reque.Substring(2),out BackgroundManager.Instance.CurrentFlora)) {
                                break;
                            }
                        }
                    }
                }
                // The forced encounter is loaded and its dialog started, and the saved-game check
                // below is skipped.
                EncounterManager.Instance.LoadFixEncounter(eh);
                EncounterManager.Instance.StartLoadedDialog();
                return;
            }
        }

        if (SaveGameManager.HasSavedState())
        {
            SaveGameManager.LoadCurrentGame();
        }
        else
        {
            
            Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("HistoryIntro", PartyManager.Instance.Player1.name, PartyManager.Instance.Player2.name),true);
            if (Singleton<GameSettings>.Instance.SkipIntroScene)
            {
                Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            }
            else {
                // The portal encounter is set against the Other flora.
                BackgroundManager.Instance.CurrentFlora = FloraTypes.Other;
                EncounterManager.Instance.LoadNewEncounterFromCatagory(EncounterCategory.Portal);
                EncounterManager.Instance.StartLoadedDialog();
            }
        }
    }

    /// <summary>
    /// Quick battles spawn the queued enemies and start turns at once, with no dialog.
    /// </summary>
    void StartQuickBattle() {
        

        ShowEnemies();
        Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Battle);
        Singleton<TurnManager>.Instance.StartBattle();
    }
    /// <summary>
    /// Builds the player party and puts member i on player start hex i. When StaticPlayersSpawned
    /// is set, that list becomes the party as is: entries 0 and 1 are the heroes and the rest
    /// companions. Otherwise characters are spawned from PlayerCharacters, or from the builder's
    /// selection with weapon 0 when an encounter is forced from the builder.
    /// </summary>
    void SetPlayers() {
        bool hasCurrentGame = SaveGameManager.HasSavedState();
        if (hasCurrentGame&&!Singleton<GameSettings>.Instance.QuickBattle)
        { 
            
            // Saved characters are read before the party is chosen below.
            SaveGameManager.GetSavedCharacters();
        }

        PartyManager.AllParty.Clear();
        if (StaticPlayersSpawned != null)
        {

            PartyManager.AllParty = StaticPlayersSpawned;
            // StaticPlayersSpawned must hold at least one character here; with a single entry
            // Player2 keeps its previous value.
            PartyManager.Instance.Player1 = StaticPlayersSpawned[0];
            if (StaticPlayersSpawned.Count >= 2)
            {
                PartyManager.Instance.Player2 = StaticPlayersSpawned[1];

            }
            PartyManager.Instance.Companions = StaticPlayersSpawned.Skip(2).ToList();
            TurnManager.Instance.AllCharacters.AddRange(StaticPlayersSpawned);
            StaticPlayersSpawned = null;

        }
        else
        {
            if (GameSettings.ForceEncounterFromBuilder)
            {
                PlayerCharacters = new List<Pair<AnimatedClassType, int>>( PlayCharSelector.SelectedCharacters.Select(x => new Pair<AnimatedClassType, int>(x.charClassNew,0)));
            }
            
            for (int i = 0; i < PlayerCharacters.Count; i++)
            {
                int weaponIndex = 0;
                // Only the first two characters get their configured weapons; companions spawn
                // with weapon 0.
                if (i < 2) { 
                    weaponIndex = PlayerCharacters[i].Second;

                
                }
                // Each spawned character joins the turn order at once; a full ShowEnemies later
                // rebuilds that order from the party.
                CharMainHandle chm = CharacterManager.Instance.GetCharControllerByClass(PlayerCharacters[i].First, CharacterSide.Player,weaponIndex);
                
                TurnManager.Instance.AllCharacters.Add(chm);
                if (i == 0) PartyManager.Instance.Player1 = chm;
                else if (i == 1) PartyManager.Instance.Player2 = chm;
                else if (i >= 2) PartyManager.Instance.Companions.Add(chm);

                PartyManager.AllParty.Add(chm);
            }
        }
            for (int i = 0; i < PartyManager.AllParty.Count; i++)
            {
                CharMainHandle chm = PartyManager.AllParty[i];
                // The party order decides placement; the same call with false is used for enemy
                // start hexes.
                HexTileHandler hex = HexManager.Instance.GetHexByStartIndex(i, true);
                chm.TeleportToHex(hex);
            }
        // Saving is skipped for quick battles and builder-forced encounters. A new game saves the
        // team; a resumed game reloads the player flags instead.
        if (!Singleton<GameSettings>.Instance.QuickBattle &&!GameSettings.ForceEncounterFromBuilder) {
            if (!hasCurrentGame)
            {
                SaveGameManager.SaveTeam();
            }
            else { 
                SaveGameManager.GetPlayerFlags();
            }
        }

    }
    /// <summary>
    /// Spawns the queued EnemiesCharacters and readies both sides for battle. While a save is
    /// loading, only forced map positions are applied and nothing is spawned.
    /// </summary>
    public void ShowEnemies() {
        if (SaveGameManager.IsLoading)
        {
            if (BackgroundManager.CurrentMapHandle.ForcePlayerPositions != null)
            {
                for (int i = 0; i < PartyManager.AllParty.Count; i++)
                {
                    if (BackgroundManager.CurrentMapHandle.ForcePlayerPositions.Length > i)
                    {
                        // Member i takes forced position i; members beyond the array's length keep
                        // their place.
                        PartyManager.AllParty[i].transform.position = BackgroundManager.CurrentMapHandle.ForcePlayerPositions[i];
                    }
                    else
                    {
                        break;
                    }

                }
            }
            if (BackgroundManager.CurrentMapHandle.ForceEnemyPositions != null)
            {
                for (int i = 0; i < Enemies.Count; i++)
                {
                    if (BackgroundManager.CurrentMapHandle.ForceEnemyPositions.Length > i)
                    {
                        Enemies[i].transform.position = BackgroundManager.CurrentMapHandle.ForceEnemyPositions[i];
                    }
                    else
                    {
                        break;
                    }

                }
            }
            return;
        }
        // The turn order is rebuilt from a copy of the party, so characters from an earlier battle
        // drop out of it.
        TurnManager.Instance.AllCharacters.Clear();
        TurnManager.Instance.AllCharacters = PartyManager.AllParty.ToList();
        List<CharMainHandle> allCrew = PartyManager.AllParty;
        // Party members let go of their hexes so those hexes read as free while enemies and
        // speakers are placed.
        foreach (CharMainHandle chm in allCrew) {
            if (chm.CurrentHex != null)
            {
                chm.CurrentHex.charInside = null;
                chm.CurrentHex = null;
            }
        }
        // Hexes held by the previous neutrals go back to disabled before the list is emptied.
        foreach (CharMainHandle guy in Neturals)
        {
            guy.CurrentHex.ResetToDisabled();
        }
        Neturals.Clear();
        // Indexes of enemies that should stand on talking positions; a p command removes its enemy
        // from this list.
        List<int> guysToTalk = EncounterManager.Instance.GetTheCharactersToTalk();
        // The enemy position order is shuffled before any enemy start hex is requested below.
        HexManager.Instance.EnemyPositions.ShuffleFirstX(17);
        // Commands and speakers name an enemy by its name's place; a skipped name spawns no one.
        var spawnedByName = new Dictionary<int, CharMainHandle>();

        // For each name i, the f and p commands are applied first, then the enemy spawns on the
        // chosen hex or on enemy start hex i.
        for (int i = 0; i < EnemiesCharacters.Count; i++)
        {
            HexTileHandler hex = null;
            // Stays -1 when no f command is given.
            int force = -1;
            if (SpecialPosList!=null)
            {
                var cc = SpecialPosList.FirstOrDefault(x => x.First==i);
                if (cc != null)
                {
                    foreach (var specialStuff in cc.Second)
                    {
                        // Only commands of two or more characters are read in this pass. An f
                        // command sets the force value passed to the spawn call: fn gives -2 and
                        // f3 gives 3. A p command picks a hex by list index.
                        if (specialStuff.Length < 2)
                        {
                            continue;
                        }
                        if (specialStuff[0] == 'f')
                        {
                            if (specialStuff.Length == 1)
                            {
                                Debug.LogError("Inhabitant_f was called with no number or n after.");
                            }
                            else if (specialStuff[1] == 'n')
                            {
                                force = -2;
                            }
                            else
                            {
                                int.TryParse(specialStuff.Substring(1), out force);
                            }

                        }
                        else if (specialStuff[0] == 'p')
                        {
                            var index = 8;
                            if (!int.TryParse(specialStuff.Substring(1),out index)) {
                                Debug.LogError("BattleSetter char called with _p with no number");
                                break;
                            }
                            // p12 asks for HexList[12]; if that hex is null or disabled the index
                            // walks down one at a time, and from index 0 it falls back to the last
                            // usable hex in the list.
                            hex = HexManager.Instance.HexList[index];
                            
                            while(HexTileHandler.IsNullOrDisabled(hex)){
                                if (index == 0)
                                {
                                    hex = HexManager.Instance.HexList.LastOrDefault(x => !HexTileHandler.IsNullOrDisabled(x));
                                    if (hex==null){
                                        Debug.LogError("Non of the hexes were inhabitable");
                                    }

                                    break;
                                    
                                }
                                hex = HexManager.Instance.HexList[--index];
                            }
                            // Someone already on the chosen hex is moved to enemy start hex i, or
                            // removed from every list and destroyed when no start hex is left.
                            if (hex.charInside!=null)
                            {
                                HexTileHandler h = HexManager.Instance.GetHexByStartIndex(i, false);
                                if (h != null)
                                {
                                    hex.charInside.TeleportToHex(h);
                                }
                                else
                                {
                                    Debug.LogError("No space for " + hex.charInside.name + " deleting him");
                                    TurnManager.Instance.AllCharacters.Remove(hex.charInside);
                                    Enemies.Remove(hex.charInside);
                                    Neturals.Remove(hex.charInside);
                                    Destroy(hex.charInside.gameObject);
                                }


                            }
                            // An enemy placed by p keeps that hex and is not moved to a talking
                            // position later.
                            if (guysToTalk.Contains(cc.First))
                            {
                                guysToTalk.Remove(cc.First);
                            }
                        }
                    }

                }
            }
            // Without a p command the enemy takes enemy start hex i; when none remains the name is
            // skipped and gets no spawnedByName entry.
            if (hex == null)
            {
                hex = HexManager.Instance.GetHexByStartIndex(i, false);
                if (hex == null)
                {
                    continue;
                }
            }
            // A name that yields no character is skipped in the same way.
            CharMainHandle guy = CharacterManager.Instance.GetCharControllerByString(EnemiesCharacters[i], CharacterSide.Enemy,0, force);
            if (guy == null)
            {
                continue;
            }
            guy.TeleportToHex(hex);
            TurnManager.Instance.AllCharacters.Add(guy);
            Enemies.Add(guy);
            // Keyed by i rather than by the Enemies count, so keys stay aligned with
            // EnemiesCharacters even after skips.
            spawnedByName[i] = guy;
            // NPCs become neutrals right away; the n command can add more later.
            if (guy.Stats.IsNPC)
            {
                Neturals.Add(guy);
            }
        }
        // Clones take the enemy start hexes after the named enemies, EnemiesCharacters.Count + i.
        // At difficulty 0 at most two members are cloned: with 4 members and 3 enemy names,
        // members 0 and 1 are cloned onto start hexes 3 and 4.
        if (ClonePlayersOnNextSummon)
        {
            ClonePlayersOnNextSummon = false;
            int howMuchCanBeCloned = allCrew.Count;
            if (SaveGameManager.GetDifficulty() == 0) {
                howMuchCanBeCloned = Mathf.Min(howMuchCanBeCloned, 2);
            }
            for (int i = 0; i < howMuchCanBeCloned; i++)
            {
                CharMainHandle guy = allCrew[i];
                HexTileHandler hex = HexManager.Instance.GetHexByStartIndex(EnemiesCharacters.Count + i, false);
                // With no start hex left, the player is not cloned.
                if (hex == null)
                {
                    continue;
                }
                CharMainHandle clone = CharacterManager.Instance.GetCloneOfPlayer(guy);
                clone.TeleportToHex(hex);
                TurnManager.Instance.AllCharacters.Add(clone);
                // Clones join Enemies but not spawnedByName, so commands and speaker moves never
                // target them.
                Enemies.Add(clone);
            }
        }
        // Quick battles stop here: no commands, speakers, traits, health scaling, neutral setup,
        // party reset, saving or EnemiesSpawned.
        if (Singleton<GameSettings>.Instance.QuickBattle)
        {
            return;
        }

        #region SpecialPositionSet

        // Second pass over the commands, now on spawned enemies: r flips the facing, n marks a
        // neutral, a makes the enemy an AI ally on the player side, and frozen disables every
        // Animator under it, inactive ones included. Other commands, such as f and p, are ignored
        // here.
        if (SpecialPosList !=null) { 
            foreach (var guy in SpecialPosList) { 
            CharMainHandle monster;
            // An index whose enemy was skipped or destroyed is logged and passed over.
            if (!spawnedByName.TryGetValue(guy.First, out monster) || !Enemies.Contains(monster)){
                Debug.LogError("SpecialPosList index was out of bound for " + string.Join(" ", guy.Second));
                    continue;
            }
            var cmd = guy.Second;
            bool ifNetural = false;
            foreach (var specialStuff in cmd)
            {
                if (specialStuff.Length==0)
                {
                    continue;
                }
                if (specialStuff == "r")
                {
                    monster.FlipDirection();

                }else if (specialStuff == "n")
                {
                    ifNetural=true;
                }
                else if (specialStuff == "a")
                {
                    monster.SaveData.CharSide = CharacterSide.Player;
                    monster.AIAlly = true;
        
                }
                else if (specialStuff == "frozen")
                {
                    foreach (var v in monster.GetComponentsInChildren<UnityEngine.Animator>(true))
                    {
                        v.enabled = false;
                    }
                    
                }

                
            }
            // An ally stays out of Neturals even when n is also given.
            if (ifNetural&&!monster.AIAlly )
            {
                if (!Neturals.Contains(monster))
                {
                    Neturals.Add(monster);
                }
            }
          }
        }
        #endregion
        // Speakers are moved in order to talking positions taken from the shuffled list.
        if (guysToTalk.Count != 0)
        {

            HexManager.Instance.EnemyTalkingPositions.Shuffle();
            int indexOfTalkingPositions = 0;


            foreach (int guy in guysToTalk)
            {
                CharMainHandle guysSpeaking;
                if (!spawnedByName.TryGetValue(guy, out guysSpeaking) || !Enemies.Contains(guysSpeaking))
                {
                    Debug.LogWarning("We needed to have a speaker here but they are no where to be found.");
                    continue;
                }
                HexTileHandler targetHex=guysSpeaking.CurrentHex;
                do{
                    // Positions are consumed in shuffled order, skipping null or disabled hexes,
                    // until a usable one is found or the array runs out.
                    targetHex = HexManager.Instance.HexList[HexManager.Instance.EnemyTalkingPositions[indexOfTalkingPositions++]];
                } while (HexManager.Instance.EnemyTalkingPositions.Length > indexOfTalkingPositions && (HexTileHandler.IsNullOrDisabled(targetHex) || indexOfTalkingPositions == HexManager.Instance.EnemyTalkingPositions.Length));
                // With no usable position left, this speaker and the remaining ones keep their
                // hexes.
                if (HexTileHandler.IsNullOrDisabled(targetHex))
                {
                    break;
                }

                // An occupant other than the speaker is sent to the speaker's old hex, so the two
                // trade places.
                if (targetHex.charInside != null && targetHex.charInside != guysSpeaking)
                {
                    targetHex.charInside.TeleportToHex(guysSpeaking.CurrentHex);
                }

                guysSpeaking.TeleportToHex(targetHex);

                // Once the last position is taken, the remaining speakers keep their hexes.
                if (indexOfTalkingPositions >= HexManager.Instance.EnemyTalkingPositions.Length)
                {
                    break;
                }
            
            }
        }
        // Each trait goes to a random enemy, so one enemy may receive several. A trait qualifies
        // when the enemy lacks it and it either lists no classes and no races, or lists the
        // enemy's class or race.
        if (Enemies.Count>0)
        {
            for (int i = 0; i < NumberOfMonsterTraits; i++)
            {
                CharMainHandle guy = Enemies.RandomItem();
                var trait = TraitManager.Instance.MonsterTraits.Except(guy.CharacterUpgrades).Where(x=>x.ClassesThatCanUseThis.Length==0 && ( x.RacesThatCanUseThis==null || x.RacesThatCanUseThis.Length ==0 ) || 
                    (x.ClassesThatCanUseThis.Contains(guy.Stats.charClassNew) || (x.RacesThatCanUseThis!=null && x.RacesThatCanUseThis.Contains(guy.Stats.race)))).RandomItem();
                guy.CharacterUpgrades.Add(trait);
            }
        }
        // The trait count applies to one battle only.
        NumberOfMonsterTraits = 0;

        // Enemy health follows the encountered ship's health fraction. At 50 of 100 the fraction
        // is 0.5, and a random factor of 0.8 to 1.2 gives 40 to 60 percent, so an enemy with 20
        // max health and a factor of 1.0 starts at 10. The result is clamped to full health and
        // never drops below 1. With no ship, or a ship at full health, enemies start at full
        // health.
        float enemyShipMultiplierHealth=1;
        if (PlayerShipHandle.CurrentEncounteredShip != null)
        {
            enemyShipMultiplierHealth = (float)PlayerShipHandle.CurrentEncounteredShip.currentHealth / PlayerShipHandle.CurrentEncounteredShip.MaxHealth;
            
        }
        for (int i = 0; i < Enemies.Count; i++)
        {
            CharMainHandle guy = Enemies[i];
            if (enemyShipMultiplierHealth !=1)
            {
                guy.CurrentHealth = Mathf.Max(1,(int)( guy.MaxHealth *Mathf.Clamp01( enemyShipMultiplierHealth * UnityEngine.Random.Range(.8f,1.2f))));
            }
            else {
                guy.CurrentHealth = guy.MaxHealth;
            }
                
        }

        // SetNetural marks each neutral's hex and sets its side; the neutral then leaves the turn
        // order while staying in Enemies.
        foreach(CharMainHandle netural in Neturals){
            SetNetural(netural);
            TurnManager.Instance.AllCharacters.Remove(netural);
        }
        // Each party member goes back to player start hex i with conditions and facing reset and
        // every cooldown set to 0.
        for (int i = 0; i < allCrew.Count; i++)
        {
            CharMainHandle guy = allCrew[i];
            
            guy.TeleportToHex(HexManager.Instance.GetHexByStartIndex(i,true));

            guy.CastedConditions.Clear();
            guy.ActiveConditons.Clear();
            guy.ResetFlipDirection();
            for (int k = 0; k < guy.SaveData.CoolDownDurations.Length; k++)
            {
                guy.SaveData.CoolDownDurations[k] = 0;
            }
            

        }
        // If the first member stands lower than the second in local y, they trade hexes, so the
        // first ends no lower than the second.
        if (allCrew.Count >= 2) {
            if (allCrew[0].transform.localPosition.y < allCrew[1].transform.localPosition.y)
            {
                HexTileHandler hex = allCrew[0].CurrentHex;
                allCrew[0].TeleportToHex(allCrew[1].CurrentHex);
                allCrew[1].TeleportToHex(hex);
            }
        }
        // Forced map positions override only the transforms, after all hex moves; hex assignments
        // stay as set above.
        if (BackgroundManager.CurrentMapHandle.ForcePlayerPositions !=null) {
            for (int i = 0; i < BackgroundManager.CurrentMapHandle.ForcePlayerPositions.Length && i<PartyManager.AllParty.Count; i++)
            {
                PartyManager.AllParty[i].transform.position = BackgroundManager.CurrentMapHandle.ForcePlayerPositions[i];
            }
        }
        if (BackgroundManager.CurrentMapHandle.ForceEnemyPositions != null)
        {
            for (int i = 0; i < BackgroundManager.CurrentMapHandle.ForceEnemyPositions.Length && i < Enemies.Count; i++)
            {
                Enemies[i].transform.position = BackgroundManager.CurrentMapHandle.ForceEnemyPositions[i];
            }
        }

        // Commands are dropped so the next SetNewBattle starts without them, and the battle state
        // is saved through SaveGameManager before EnemiesSpawned fires.
        SpecialPosList = null;
        SaveGameManager.RepopulateAllCharactersWithDead();
        SaveGameManager.SaveEnemies();
        SaveGameManager.SaveBattleGuys();
        if (EnemiesSpawned != null)
        {

            EnemiesSpawned();
        }
    }
    /// <summary>
    /// Turns a spawned character into a neutral. Its hex is marked Disabled when its class name is
    /// found as a substring of a text cell in a Google2u ObjectTypes row, and DisabledFromMap
    /// otherwise; the hex is then emptied and the side set to Neutral.
    /// </summary>
    public static void SetNetural(CharMainHandle guy)
    {
        string OkToDieAllies = Google2u.ObjectTypes.Instance.GetRow(Google2u.ObjectTypes.rowIds.rd1)._Objects;
        if (OkToDieAllies.Contains(guy.Stats.ClassAsString))
        {
            guy.CurrentHex.SetHexColorState(HexState.Disabled);
        }
        else
        {
            guy.CurrentHex.SetHexColorState(HexState.DisabledFromMap);
        }
        guy.CurrentHex.charInside = null;
        guy.SaveData.CharSide = CharacterSide.Neutral;
    }
    /// <summary>
    /// Destroys the spawned enemies and neutrals, except while a save is loading. Neutrals are also
    /// in Enemies, so Destroy is already requested for them; Unity destroys objects at the end of
    /// the frame, so their hexes can still be read in the second loop.
    /// </summary>
    public void RemoveSummonedEnemies()
    {
        if (SaveGameManager.IsLoading)
        {
            return;
        }
        foreach (CharMainHandle go in Enemies)
        {
            if (go != null && go.gameObject != null)
            {
                Destroy(go.gameObject);
            }
        }
        Enemies.Clear();

        foreach (CharMainHandle go in Neturals)
        {
            if (go != null && go.gameObject != null)
            {
                // A neutral's hex returns to DisabledFromMap when the map lists it as closed;
                // otherwise it is reset to disabled.
                if (BackgroundManager.CurrentMapHandle.ClosedHexIndexes.Contains(go.CurrentHex.Index))
                {
                    go.CurrentHex.SetHexColorState(HexState.DisabledFromMap);
                }
                else
                {
                    go.CurrentHex.ResetToDisabled();
                }
                Destroy(go.gameObject);
            }
        }

        Neturals.Clear();
    }
    /// <summary>
    /// Queues enemy names for the next ShowEnemies, replacing earlier names; empty strings are
    /// skipped and take no index.
    /// </summary>
    public void SetNewBattle(IEnumerable<string> guys) {
        EnemiesCharacters.Clear();
        foreach (string guy in guys) {
            if (guy != string.Empty)
            {
                AddEnemyByName(guy);

            }
        }

    }

    /// <summary>
    /// A name with underscores is split at the first one: Goblin_p5_r queues Goblin and stores the
    /// commands p5 and r under the index Goblin is about to get. A double underscore yields an
    /// empty command, which both command passes skip.
    /// </summary>
    private void AddEnemyByName(string className) {
        if (className.Contains('_'))
        {
            if (SpecialPosList== null)
            {
                SpecialPosList = new List<Pair<int, string[]>>();
            }
            var indexOfSpecialSetter=className.IndexOf('_');
            string[] cmds = className.Substring(indexOfSpecialSetter+1).Split('_');
            SpecialPosList.Add(new Pair<int, string[]>(EnemiesCharacters.Count, cmds));
            className = className.Substring(0,indexOfSpecialSetter);

        }
        EnemiesCharacters.Add(className);


    }
}
