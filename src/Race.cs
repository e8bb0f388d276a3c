/// <summary>
/// The peoples of the world. Saves keep a race as its number (island races, ship data), so new
/// races go at the end. Human comes first: it is the code's default race.
/// </summary>
public enum Race
{
    Human,
    Elf,
    Hollow,
    Dwarf,
    Goblin,
    Forsaken,
    Orc,
    Vorn,
    Troll,
    Undead,
    Everguard,
    Pirate,
    Spirit
}
