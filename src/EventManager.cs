/// <summary>
/// Holds the delegate types of the game's events.
/// </summary>
public static class EventManager
{
    public delegate void EventHandler();
    public delegate void EventHandlerWithFloat(float value);
    public delegate void EventHandlerWithBool(bool value);
    public delegate void EventHandlerWithHex(HexTileHandler hex);
    public delegate void EventHandlerConditionPair(ConditionCoolDownPair pair);
}
