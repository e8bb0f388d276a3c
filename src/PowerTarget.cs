/// <summary>
/// What a power may be aimed at; CharMainHandle.GetSearchTypeFromPowerTarget turns it into a hex
/// search.
/// </summary>
public enum PowerTarget
{
    self,
    AnyHex,
    EmptyHex,
    MovableHex,
    TargetAll,
    TargetAlly,
    TargetEnemy,
    FlowerAlly,
    FlowerEnemy,
    FlowerAll
}
