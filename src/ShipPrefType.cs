/// <summary>
/// The kinds of ship on the sea map (the prefab a ship is made from): the races' ships, the Vorn
/// ships with their Jarls and King, and the adventurer.
/// </summary>
public enum ShipPrefType
{
    Vorn,
    Elf,
    Dwarf,
    Orc,
    Goblin,
    Hollow,
    Forsaken,
    Adventure,
    Jarl,
    King
}
