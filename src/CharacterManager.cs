using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;


public class CharacterManager : SingletonWithFullInspector<CharacterManager>
{
    [FullInspector.InspectorDatabaseEditor]
    [FullInspector.InspectorComment("\n\n\n\nDon't modify after this")]
    public Sprite[] CultistHeads;
    [FullInspector.InspectorDatabaseEditor]
    public Sprite[] CultistEyeBrowns;

    public CharMainHandle CharControllerPref;

    [HideInInspector]
    public GameObject PlayerGroup, EnemyGroup;

    public PowerFXHandle DummyFXObject;
    public PowerFXHandle EmptyFXObject;
    public Transform ResurectionAnkhPref;

    public PowerFXHandle InvisiblePref;

    public Sprite DefaultPowerIcon;

    public ParticleSystem DefaultBlood;



    public Transform DieFX;
    public Transform ShadowCloneFX;

    public Transform EverKingMiscStealFX;
    public AudioClip EverKingMiscStealSFX;

    /// <summary>
    /// This is static, so it is shared by every manager instance and filled only on the first face
    /// lookup that needs it.
    /// </summary>
    public static List<Pair<string, int>> faceCopy;

    protected override void Awake()
    {
        base.Awake();

        PlayerGroup = new GameObject("Player Group");
        EnemyGroup = new GameObject("Enemy Group");
    }

    void OnLevelWasLoaded(int level)
    {
        PlayerGroup = new GameObject("Player Group");
        EnemyGroup = new GameObject("Enemy Group");

        //reseat the group references
        if (Application.loadedLevelName == "04Game")
        {
            // Iterating backwards because reparenting removes each child from this transform and
            // shifts the indices that remain.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                transform.GetChild(i).SetParent(PlayerGroup.transform, false);
            }
        }
    }

    public void ShowDieFX(Vector3 target)
    {
        StartCoroutine(ShowDieFXHelper(target));
    }

    private IEnumerator ShowDieFXHelper(Vector3 target)
    {
        var fx = DieFX.Spawn(target);

        // Waits one frame after spawning the effect before sending the analytics event.
        yield return null;

        AnalyticsManager.SendEvent("CharactersDied");
    }


    public void CheckCharactersForProblems(CharacterStatHolder chr)
    {
    }

    public void CheckPowerForProbles(Power item)
    {
    }


    public CharacterStatHolder GetStatsByClass(AnimatedClassType Charclass)
    {

        // The main class dictionary takes precedence over the enemy one. The enemy lookup may
        // yield null, which the helper replaces with a random main class.
        if (MainClassHolder.Instance.MainClassDict.ContainsKey(Charclass))
            return MainClassHolder.Instance.MainClassDict[Charclass];
        else
            return EnemyClassHolder.Instance.EnemyClassDict.GetOrDefault(Charclass);
    }

    /// <summary>
    /// Must be used if working with NPCClassType
    /// Returns a character controller(event triggered!) 
    /// of a certain type of character or for a certain class
    /// </summary>
    /// <param name="ClassName">Either NPCClassType or  AnimatedClassType  as a string!!!</param>
    /// <param name="playerChar">Which Playerside will the character be on?</param>
    /// <param name="weaponIndex">Which weapon will the char be holding?</param>
    /// <param name="faceIndex">If out of range then a non-used-yet face will be chosen</param>
    /// <returns>A character controller(event triggered!)</returns>
    public CharMainHandle GetCharControllerByString(string ClassName, CharacterSide playerChar, int weaponIndex = 0, int faceIndex = -1)
    {
        { //regular character
            AnimatedClassType Charclass;
            if (Enum<AnimatedClassType>.TryParse(ClassName, out Charclass))
            {
                var chr = GetCharControllerByClass(Charclass, playerChar, weaponIndex, faceIndex);
                // Unless the class is a main one, the stats object is shared with the class holder,
                // so this sets ClassAsString for every character of that class.
                chr.Stats.ClassAsString = ClassName;

                return chr;
            }
        }

        { //npc 
            NPCClassType npcClass;
            if (Enum<NPCClassType>.TryParse(ClassName, out npcClass))
            {
                var npcStat = NpcClassHolder.Instance.NPCDict.GetOrDefault(npcClass);

                //if we dodn't find npc character then use a dummy one
                if (npcStat == null)
                    npcStat = NpcClassHolder.Instance.DummyNPC;

                var c = new CharacterStatHolder();
                c.PrefabList = new[] { npcStat.Prefab };
                // NPCs reuse Caveman as their class value. With a single prefab they always get
                // face 0.
                c.charClassNew = AnimatedClassType.Caveman;
                c.ClassAsString = ClassName;
                c.IsNPC = true;


                return GetCharControllerByClassHelper(c, ClassName, playerChar, weaponIndex, -1);
            }
        }

        Debug.LogError(ClassName + " is not a valid class name!");
        return null;
    }

    /// <summary>
    /// Returns a character controller(event triggered!) 
    /// of a certain type of character or for a certain class
    /// </summary>
    /// <param name="Charclass">For which kind of character is the model gonna be?</param>
    /// <param name="playerChar">Which PlayerSide will the character be controlled by?</param>
    /// <param name="weaponIndex">Which weapon will the Character be holding?</param>
    /// <param name="faceIndex">If out of range then a non-used-yet face will be chosen</param>
    /// <returns>A character controller(event triggered!)</returns>
    public CharMainHandle GetCharControllerByClass(AnimatedClassType Charclass, CharacterSide playerChar, int weaponIndex = 0, int faceIndex = -1)
    {
        var stats = GetStatsByClass(Charclass);

        return GetCharControllerByClassHelper(stats, Enum<AnimatedClassType>.ToString(Charclass), playerChar, weaponIndex, faceIndex);
    }

    public CharMainHandle GetCloneOfPlayer(CharMainHandle GuyToBeCloned)
    {
        var stats = GuyToBeCloned.Stats;

        var weaponIndex = 0;

        //if player then they'll use their own weapons
        if (stats.IsMainCharacter)
        {
            var weapons = WeaponManager.Instance.GetWeaponListForClass(stats.charClassNew);
            weaponIndex = weapons.IndexOf(GuyToBeCloned.CurrentWeapon);
            // IndexOf gives -1 when the current weapon isn't in the class list, so the clone falls
            // back to weapon 0.
            if (weaponIndex < 0 || weaponIndex >= weapons.Length)
                weaponIndex = 0;
        }

        // Clones always spawn on the enemy side and share the original's stats object (a main
        // character's clone gets its own copy).
        var chr = GetCharControllerByClassHelper(stats, stats.ClassAsString, CharacterSide.Enemy, weaponIndex, faceIndex: -1);

        var obj = ShadowCloneFX.Spawn();
        obj.SetParent(chr.transform, false);


        return chr;
    }

    private CharMainHandle GetCharControllerByClassHelper(CharacterStatHolder stats, string name, CharacterSide playerChar, int weaponIndex = 0, int faceIndex = -1)
    {
        var c = CharControllerPref.Spawn();

        // Missing stats or a missing Prefab fall back to a random main class that has a Prefab.
        // The requested name is still used for the save data and the display name.
        if (stats == null || stats.Prefab == null)
        {
            do
            {
                var kv = MainClassHolder.Instance.MainClassDict.RandomItem();
                stats = kv.Value;
            } while (stats.Prefab == null);
        }

        c.SaveData = new CharMainHandle.CharMainHandleBattleData();
        c.SaveData.type = name;



        //if there is invalid index or there is a single face then pick a face that hasn't been used yet
        if (faceIndex < 0 || stats.PrefabList.Length <= faceIndex)
        {
            if (stats.PrefabList.Length == 1)
            {
                faceIndex = 0;
            }
            else
            {

                // Passing -2 skips the remembered faces and goes straight to picking an unused
                // one.
                if (faceIndex != -2)
                {
                    // faceCopy is a static snapshot of the saved faces, taken once and then
                    // consumed. Each saved entry is handed out only once, so the Nth spawn of a
                    // name gets the Nth saved face.
                    if (CharacterManager.faceCopy == null)
                    {
                        CharacterManager.faceCopy = SaveGameManager.Data.FaceUsedList.ToList();
                    }

                    // With saved entries ("Knight",2) and ("Knight",0), the first Knight gets face
                    // 2 and the second gets face 0. A third finds nothing here and falls through
                    // to a fresh pick.
                    var oldFaceData = CharacterManager.faceCopy.FirstOrDefault(x => x.First == name);
                    if (oldFaceData != null)
                    {
                        {
                            faceIndex = oldFaceData.Second;
                            CharacterManager.faceCopy.Remove(oldFaceData);
                        }
                    }
                }

                if (faceIndex < 0 || stats.PrefabList.Length <= faceIndex)
                {
                    // A fresh pick always appends to FaceUsedList, so later spawns with this name
                    // avoid that face.
                    var usedIndexes = from x in SaveGameManager.Data.FaceUsedList
                                      where x.First == name
                                      select x.Second;


                    // With 4 prefabs and used faces {2,0}, the candidates are {1,3}. Once every
                    // face is used, any face may be drawn at random.
                    var possibleIndexex = Enumerable.Range(0, stats.PrefabList.Length).Except(usedIndexes).ToArray();

                    //choose a random face to use, that isn't used yet
                    if (possibleIndexex.Length > 0)
                        faceIndex = possibleIndexex.RandomItem();
                    else
                        faceIndex = UnityEngine.Random.Range(0, stats.PrefabList.Length);

                    SaveGameManager.Data.FaceUsedList.Add(new Pair<string, int>(name, faceIndex));
                }
            }
        }

        else if (stats.PrefabList.Length > 1 && !SaveGameManager.Data.FaceUsedList.Any(x => x.First == name))
        {
            //if we are assigning the faces on our own then remember to save it
            SaveGameManager.Data.FaceUsedList.Add(new Pair<string, int>(name, faceIndex));
        }

        c.FaceIndex = faceIndex;


        var animator = stats.PrefabList[faceIndex].Spawn();

        var childAnimator = animator.GetComponentInChildren<Animator>();
        if (childAnimator != null)
        {
            childAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
        }

        // The copied values are written into the stats object itself, which GetStatsByClass takes
        // from the holder dictionaries. Other spawns that share that object see the change.
        if (stats.UseOtherClassForStats)
        {
            var otherStat = GetStatsByClass(stats.OtherClassToCopyNew);

            {
                stats.isMale = otherStat.isMale;
                stats.Speed = otherStat.Speed;
                stats.Health = otherStat.Health;
                stats.Attack = otherStat.Attack;
                stats.Defense = otherStat.Defense;
                stats.CritChance = otherStat.CritChance;
                stats.Initiative = otherStat.Initiative;
                stats.MovePowers = otherStat.MovePowers;
                stats.MiscPowers = otherStat.MiscPowers;
                stats.AttackPowers = otherStat.AttackPowers;
                stats.StartingPersonas = otherStat.StartingPersonas;
                stats.race = otherStat.race;
            }
        }

        if (stats.IsMainCharacter)
        {
            var CurrentWeapon = WeaponManager.Instance.GetWeaponForClass(stats.charClassNew, weaponIndex);
            // Main characters take their attack powers from the chosen weapon, on their own copy of
            // the stats, so the class and the others of it keep theirs.
            stats = stats.GetClone();
            stats.AttackPowers = CurrentWeapon.AttackPowers;
            c.CurrentWeapon = CurrentWeapon;


            SetCharacterWeapon(animator.transform, CurrentWeapon, stats.charClassNew);
        }
        c.Stats = stats;

        c.AnimationControl.AttachedAnimator = animator;

        animator.transform.SetParent(c.transform, false);
        c.transform.SetParent(playerChar == CharacterSide.Player ? PlayerGroup.transform : EnemyGroup.transform, false);

        // A prefab scale of (1,1,1) becomes (1.08,1.08,0.3). Only x and y are enlarged, and z is
        // forced to 0.3.
        var newScale = 1.08f * c.transform.localScale;
        newScale.z = .3f;
        c.transform.localScale = newScale;

        // The listed words are stripped from the display name, which is also saved as PlayerName.
        c.name = name.Replace("Viking",
            string.Empty).Replace("Forsaken", string.Empty).
        Replace("Everguard", string.Empty).
        Replace("Pirate", string.Empty).
        Replace("Goblin", string.Empty).
        Replace("Elf", string.Empty).
        Replace("Orc", string.Empty).
        Replace("Dwarf", string.Empty).
        Replace("Undead", string.Empty).
        Trim();

        c.SaveData.CharSide = playerChar;
        // Health is read after the copy and weapon steps above so that it uses the final stats.
        c.CurrentHealth = stats.Health;

        c.SaveData.PlayerName = c.name;

        if (stats.UseCultistFaceSwap)
        {//if it has a standard cultist face

            var eyePart = animator.transform.Find("Gravity/Pelvis/Torso/Neck/Eyes/Eye_Front/--item/face_front");
            var eyeBrowPart = animator.transform.Find("Gravity/Pelvis/Torso/Neck/Eyebrows/Eyebrow_Front/--item/item_eyebrow_front");



            var randomint = UnityEngine.Random.Range(0, CultistEyeBrowns.Length);


            if (eyePart != null)
            {
                eyePart.GetComponent<SpriteRenderer>().sprite = CultistHeads[randomint];
            }
            if (eyeBrowPart != null)
            {
                eyeBrowPart.GetComponent<SpriteRenderer>().sprite = CultistEyeBrowns[randomint];
            }
        }

        // Names starting with NPC or OBJ get no blood, and BloodEffect is left unset for them.
        if (!name.StartsWith("NPC") && !name.StartsWith("OBJ"))
        {
            ParticleSystem bloodEffect = (stats.CustomBlood ?? DefaultBlood).Spawn();
            var target = animator.transform.Find("Gravity/Pelvis/Torso/Neck");

            bloodEffect.transform.SetParent(target, false);
            bloodEffect.transform.localPosition = new Vector3(0f, -.2f, 0f);

            // Holds the child particle systems plus the root system, so all of them can be played
            // together.
            c.BloodEffect = bloodEffect.transform.GetComponentsInChildren<ParticleSystem>()
                .Concat(new[] { bloodEffect }).ToArray();
        }

        if (playerChar != CharacterSide.Player)
        {
            // Non-player sides are flipped so they face the player group.
            c.FlipDirection();
        }

        if (stats.StartingPersonas != null)
        {
            foreach (var item in stats.StartingPersonas)
            {

                var monsterTrait = TraitManager.Instance.MonsterTraits.FirstOrDefault(x => x.Name == item);

                if (monsterTrait != null)
                {
                    c.CharacterUpgrades.Add(monsterTrait);
                }
                else
                {
                    Debug.LogError("There is no monster traits called " + item +
                        " for " + stats.ClassAsString);
                }
            }
        }

        return c;

    }


    /// <summary>
    /// Assigns a weapon for a Character controller(event triggered!) 
    /// </summary>
    /// <param name="CharPref">The character model(which is usually a child of a character controller)</param>
    /// <param name="WeaponToUse">What kind of weapon the character will hold</param>
    /// <param name="Class">The class type(needed for special handling - eg if a ranger character, use special arrow)</param>
    public static void SetCharacterWeapon(Transform CharPref, WeaponManager.Weapon WeaponToUse, AnimatedClassType Class)
    {
        // Collected before any front weapon is attached. The list is rebuilt below so that it
        // includes the newly attached objects.
        var charWeapons = CharPref.GetComponentsInChildren<Transform>();

        {
            Transform Slot = charWeapons.FirstOrDefault(x => x.name == "weapon_front");

            if (Slot != null)
            {
                if (WeaponToUse.WeaponPrefFront != null)
                {
                    Transform WeaponObj = WeaponToUse.WeaponPrefFront.Spawn();
                    AssignItemToSlot(WeaponObj, Slot);
                }
                else if (Slot.childCount != 0)
                {
                    UnityEngine.GameObject.Destroy(Slot.GetChild(0).gameObject);
                }
            }
        }

        charWeapons = CharPref.GetComponentsInChildren<Transform>();
        {
            //forceweapon when we know the model has  a prefab
            Transform Slot = charWeapons.First(x => x.name == "weapon_back");

            if (WeaponToUse.WeaponPrefBack != null)
            {
                var WeaponObjBack = WeaponToUse.WeaponPrefBack.Spawn();
                AssignItemToSlot(WeaponObjBack, Slot);

                //now handle the elf special stuff...
                if (Class == AnimatedClassType.Ranger)
                {
                    // Moves the arrow, item_up and item_down children out of the spawned bow into
                    // the model's own slots. First throws if any of these slots is missing.
                    AssignItemToSlot(WeaponObjBack.FindChild("arrow"), charWeapons.First(x => x.name == "bowsdrop"));

                    AssignItemToSlot(WeaponObjBack.FindChild("item_up"), charWeapons.First(x => x.name == "weapon_up"));

                    AssignItemToSlot(WeaponObjBack.FindChild("item_down"), charWeapons.First(x => x.name == "weapon_down"));
                }
            }
            else if (Slot.childCount != 0)
            {
                UnityEngine.GameObject.Destroy(Slot.GetChild(0).gameObject);
            }
        }
    }


    private static void AssignItemToSlot(Transform Item, Transform Slot)
    {
        // Destroy takes effect at the end of the frame, and only the first child is removed. The
        // old item still counts as a child until then.
        if (Slot.childCount != 0)
        {
            UnityEngine.GameObject.Destroy(Slot.GetChild(0).gameObject);
        }
        Item.SetParent(Slot, false);
    }

    /// <summary>
    /// Returns an enum of character class from a string (it parses it ignoring cases)
    /// </summary>
    /// <param name="className">The name of the class as a string</param>
    /// <returns>the real enum value of a character</returns>
    public static AnimatedClassType GetCharacterByString(string className)
    {
        // Null or empty input returns DontUse without logging.
        if (string.IsNullOrEmpty(className))
            return AnimatedClassType.DontUse;

        AnimatedClassType result = AnimatedClassType.DontUse;

        // The parse ignores case. A failed parse logs an error.
        if (!Enum<AnimatedClassType>.TryParse(className, out result, true))
        {
            Debug.LogError("We don'T have such character as: " + className);
        }

        return result;

    }
}
