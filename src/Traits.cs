/// <summary>
/// The older trait names that "t_" requirements name; a class lists its own in
/// CharacterStatHolder.TraitList.
/// </summary>
public enum Traits
{
    Brave,
    Cautious,
    Greedy,
    Pious
}
