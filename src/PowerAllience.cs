/// <summary>
/// Which side an effect or trait action works on, seen from its user.
/// </summary>
public enum PowerAllience
{
    Enemy,
    Ally,
    Both
}
