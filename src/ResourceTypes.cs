/// <summary>
/// The four resources the party carries. Rewards name them by their four letters, and their
/// numbers index the reward tables and the saved crates.
/// </summary>
public enum ResourceTypes
{
    Frag,
    Food,
    Dust,
    Rune
}
