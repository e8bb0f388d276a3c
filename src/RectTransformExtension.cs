/*
 * Declares the shared enumerations the game uses for status conditions, area shapes, hex tile
 * states, encounters and island scenes, dialogue choices, character classes, stats and sides,
 * flora, hex searches, and mouse, keyboard and joystick input bindings. Apart from ConditionType's
 * Aegis and KeyModifier's entries, members take implicit values that count up from zero in
 * declaration order. Inserting or reordering a member therefore shifts the integer value of every
 * member after it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// None is value 0, so a field of this type that is never set reads as None.
/// </summary>
public enum ConditionExecuteMoment
{
    None,
    TargetTurnStart,
    TargetMovePhase,
    TargetUtilityPhase,
    TargetTurnEnd,
    TargetAttackPhase
}
public enum ConditionReduceTime
{
    Execute,
    ApplierTurnStart,
    TargetTurnEnd,
    MobilityPhaseEnd
}

/// <summary>
/// Aegis is fixed at 0 and the rest count up from it. The inline comments split the list into
/// buffs, damage-over-time effects starting at Bleeding, and debuffs starting at Vulnerable, so new
/// entries belong in the matching section.
/// </summary>
public enum ConditionType
{
    //Buffs:
    Aegis = 0,

    Vigor,
    Stability,
    Defiance,
    Protection,

    Retaliation,

    Precision,
    Concentration,
    Fury,
    Might,

    Haste,
    Regeneration,
    Hidden,
    Rewind,

    LifeSteal,

    Invulnerability,
    Desperation,

    //DOTs:
    Bleeding,

    Trauma,
    Poison,
    Burning,
    Agony,

    //Debuffs:
    Vulnerable,

    Tormented,
    BonePore,

    Crippled,
    Confusion,
    Blind,

    Dazed,
    Chilled,
    Fear,
    Immobilized,

    MortalWounds,

    Weakness,
    Taunt,
    Disarm,

    Charm,

    Reduction,
    Absorb,
    Enrage,

    MeleeCharge
}

/// <summary>
/// All comes first at value 0, so a default ConditionGroup covers every group rather than one
/// category.
/// </summary>
public enum ConditionGroup
{
    All,
    Buff,
    Debuff,
    MovementImpairing,
    Dot
}

/// <summary>
/// None is value 0, the default for an unset stack type.
/// </summary>
public enum ConditionStackType
{
    None,
    Intensity,
    Turn
}

public enum EffectRadious
{
    TargetOnly,
    Adjacent,
    Nearby,
    InTheArea,
    InFrontOf,
    WaveInFrontOf,
    PierceUp,
    InBattleGround,
    ChainEffect,
    Flower3
}

public enum HexState
{
    Disabled,
    Movable,
    Targatable,
    StartingTile,
    Targeted,
    TargetedArea,
    DisabledFromMap,
    InRangeEmpty
}

/// <summary>
/// NotAssigned has value 43, not 0, so a field left at its default reads as Encounter rather than
/// NotAssigned.
/// </summary>
public enum EncounterCategory
{
    Encounter,
    Quest,
    EncNxt,
    Portal,
    TheLastStand,
    Abandoned,
    Bazaar,
    Inn,
    Altar,
    Special,
    Insta_Resource,
    Insta_Combat,
    Insta_Lore,
    Short_Resource,
    Short_Combat,
    Short_Lore,
    Long_Resource,
    Long_Combat,
    Long_Lore,
    Razed_Battle,
    Razed_Dialog,
    Companion,
    Adventure_Land,
    Adventure_Ship,
    Vorn_Ship,
    Orc_Ship,
    Elf_Ship,
    Dwarf_Ship,
    Goblin_Ship,
    Forsaken_Ship,
    Hollow_Ship,
    Everguard_Ship,
    Pirate_Ship,
    Boat,
    Guild_Ship_Fighter,
    Guild_Ship_Guardian,
    Guild_Ship_Warlord,
    Guild_Ship_Rogue,
    Guild_Ship_Ranger,
    Guild_Ship_Monk,
    Guild_Ship_Druid,
    Guild_Ship_Wizard,
    Guild_Ship_Cleric,
    NotAssigned,
    Jarl_Ship,
    King_Ship,
    Companion_Ship,
    ForceFirst
}


/// <summary>
/// The trailing comma after HouseStone is legal C# and adds no member.
/// </summary>
public enum IslandSettings
{
    Village,
    Hills,
    Shore,
    OutdoorConcept1,
    Camp,
    Cave,
    Graveyard,
    Ruins,
    Temple,
    Razed,
    Inn,
    Altar,
    LandingShip,
    Boarding,
    DontChange,
    RandomSetting,
    Portal,
    OutdoorConcept2,
    Docks,
    House,
    BazaarHall,
    BazaarShopMerchant,
    BazaarShopBlacksmith,
    BazaarShopHuntress,
    BazaarShopArtificer,
    BazaarShopEnchanter,
    BazaarShopJeweler,
    BazaarShopRuneforger,
    TheBridge1,
    TheBridge2,
    ThroneRoom,
    ShipVorn,
    ShipEverguard,
    ShipOrc,
    ShipElf,
    ShipDwarf,
    ShipGoblin,
    ShipForsaken,
    ShipHollow,
    ShipPirate,
    BoatMerchant,
    BoatBlacksmith,
    BoatHuntress,
    BoatArtificer,
    BoatEnchanter,
    BoatJeweler,
    BoatRuneforger,
    ShipGuildCleric,
    ShipGuildDruid,
    ShipGuildFighter,
    ShipGuildWarlord,
    ShipGuildWizard,
    ShipGuildMonk,
    ShipGuildRanger,
    ShipGuildRogue,
    ShipGuildGuardian,
    ShipAdventure,
    BoatGeneral,
    Arena,
    HouseStone,
}

public enum ChoiceTypes
{
    Sail,
    Dialogue,
    Fight,
    Duel,
    DuelFriendly,
    Random3,
    GameEnd,
    Vanish
}

/// <summary>
/// DontUse sits at value 9, directly after the nine entries from Fighter (0) to Ranger (8).
/// </summary>
public enum AnimatedClassType
{
    Fighter,
    Guardian,
    Warlord,
    Cleric,
    Druid,
    Wizard,
    Monk,
    Rogue,
    Ranger,
    DontUse,
    Alchemist,
    Amazon,
    Assassin,
    Berserker,
    Bloodseeker,
    Caveman,
    CaveTroll,
    CryptRaider,
    CrystalArcher,
    DeathKnight,
    DesertTroll,
    DwarfAssailant,
    DwarfDefender,
    DwarfMarauder,
    DwarfSlayer,
    DwarfSpearman,
    DwarfTempest,
    ElfArcher,
    ElfBladeDancer,
    ElfSilencer,
    ElfSoulbinder,
    ElfTrancer,
    ElfVindicator,
    EverguardArcanist,
    EverguardInvoker,
    EverguardMentalist,
    EverguardPredator,
    Everking,
    Executioner,
    FacelessAcolyte,
    FacelessAdept,
    FacelessAxeman,
    FacelessBandit,
    FacelessInitiate,
    FacelessLeader,
    FireTroll,
    FluxAcolyte,
    FluxAdept,
    FluxAxeman,
    FluxBandit,
    FluxInitiate,
    FluxLeader,
    ForestTroll,
    ForsakenHowler,
    ForsakenMarksman,
    ForsakenReaver,
    ForsakenScryer,
    ForsakenStormbender,
    ForsakenWitch,
    Galvanist,
    Geomancer,
    Gladiator,
    GoblinBlackbow,
    GoblinBlightmancer,
    GoblinCutter,
    GoblinHexxer,
    GoblinLeecher,
    GoblinSkullCleaver,
    GraveKeeper,
    HollowBear,
    HollowBoar,
    HollowBull,
    HollowLizard,
    HollowPig,
    HollowShark,
    HollowWolf,
    Hunter,
    IceMaiden,
    IceTroll,
    Justicar,
    Kirinborn,
    KnifeJuggler,
    Lightbringer,
    Mesmer,
    Nomad,
    Oracle,
    OrcBrute,
    OrcCaptain,
    OrcRitualist,
    OrcScout,
    OrcShaman,
    OrcWarrior,
    Outlaw,
    Paragon,
    PirateAmbusher,
    PirateCaptain,
    PirateStriker,
    PirateWatchdog,
    PlagueTroll,
    Psion,
    Pyromancer,
    RainDancer,
    RiftStalker,
    Sentinel,
    ShackledAcolyte,
    ShackledAdept,
    ShackledAxeman,
    ShackledBandit,
    ShackledInitiate,
    ShackledLeader,
    ShadowAdept,
    ShieldMaiden,
    SpeakersAcolyte,
    SpeakersAdept,
    SpeakersAxeman,
    SpeakersBandit,
    SpeakersInitiate,
    SpeakersLeader,
    Swashbuckler,
    UndeadDesolator,
    UndeadHorror,
    UndeadRavager,
    UndeadSlither,
    UndeadStalker,
    UndeadWalker,
    VikingDreng,
    VikingHersir,
    VikingHuskarl,
    VikingJarl,
    VikingKing,
    VikingMerkismathr,
    VikingThrall,
    Warlock,
    WitchDoctor,
    Wrestler,
    HollowAlpha,
    ElfQueen,
    ForsakenRedeemer,
    DwarfTradelord,
    OrcWarchief,
    GoblinFreeman
}

/// <summary>
/// Attack is value 0 and Initiative is value 5.
/// </summary>
public enum CharacterStats
{
    Attack,
    Defense,
    CritChance,
    Health,
    Speed,
    Initiative
}

/// <summary>
/// Player is value 0, so an unset side defaults to Player.
/// </summary>
public enum CharacterSide
{
    Player,
    Enemy,
    Neutral
}


public enum FloraTypes
{
    VolcanicIsland,
    ArcticIsland,
    ForestIsland,
    GrasslandIsland,
    BarrensIsland,
    SwampIsland,
    KingsLanding,
    ShipBoarding,
    Other
}

/// <summary>
/// Empty is value 0, the default search type.
/// </summary>
public enum HexSearchType
{
    Empty,
    OccupiedAll,
    OccupiedEnemy,
    OccupiedAlly,
    All,
    Movement,
    FlowerAlly,
    FlowerEnemy,
    FlowerAll
}

public enum MouseType
{
    Normal,
    Ally,
    Enemy
}

/// <summary>
/// None is the last entry, so the default value 0 is MouseLeft, not None.
/// </summary>
public enum MouseAxis {
    MouseLeft,
    MouseRight,
    MouseUp,
    MouseDown,
    WheelUp,
    WheelDown,
    None
}

/// <summary>
/// As with MouseAxis, None is last, so a default MouseButton is Left.
/// </summary>
public enum MouseButton {
    Left,
    Right,
    Middle,
    Additional1,
    Additional2,
    Additional3,
    Additional4,
    None
}

public enum InputDevice {
    Any,
    KeyboardAndMouse,
    Joystick
}

/// <summary>
/// The single modifiers are bit values Ctrl 1, Alt 2 and Shift 4, and each combined entry is their
/// bitwise OR. For example, Ctrl | Shift = 1 | 4 = 5, which is CtrlShift, and all three give 7,
/// which is CtrlAltShift.
/// </summary>
public enum KeyModifier {
    NoModifier = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    CtrlAlt = 3,
    CtrlShift = 5,
    AltShift = 6,
    CtrlAltShift = 7
}

/// <summary>
/// AllJoysticks takes 0, so JoystickN has the numeric value N, from Joystick1 = 1 to Joystick11 =
/// 11. None is 12, and a default Joystick means AllJoysticks.
/// </summary>
public enum Joystick {
    AllJoysticks,
    Joystick1,
    Joystick2,
    Joystick3,
    Joystick4,
    Joystick5,
    Joystick6,
    Joystick7,
    Joystick8,
    Joystick9,
    Joystick10,
    Joystick11,
    None
}

/// <summary>
/// Button1 takes 0, so ButtonN has the value N - 1 and None is 20. A default JoystickButton is
/// Button1, not None.
/// </summary>
public enum JoystickButton {
    Button1,
    Button2,
    Button3,
    Button4,
    Button5,
    Button6,
    Button7,
    Button8,
    Button9,
    Button10,
    Button11,
    Button12,
    Button13,
    Button14,
    Button15,
    Button16,
    Button17,
    Button18,
    Button19,
    Button20,
    None
}
