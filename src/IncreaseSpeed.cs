/// <summary>
/// Empty subclass of IncreaseStat that adds no members and overrides nothing.
/// </summary>
public class IncreaseSpeed : IncreaseStat
{
}
