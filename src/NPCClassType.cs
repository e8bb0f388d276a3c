/// <summary>
/// Characters and objects that are not fighter classes. Each name starts with a three-letter
/// kind: "NPC" for people, "OBJ" for objects; the story builder shows the name without it.
/// </summary>
public enum NPCClassType
{
    NPCMerchant,
    NPCVillager,
    OBJBarrel,
    OBJCrate,
    OBJTotem
}
