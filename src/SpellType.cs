/// <summary>
/// The AI's reading of a power; NotSpecified until AIHandle classifies it.
/// </summary>
public enum SpellType
{
    NotSpecified,
    Offensive,
    Defensive,
    Heal,
    RemoveDebuff,
    RemoveEnemyBuff,
    Charm,
    Debilitate,
    Control,
    Mobility
}
