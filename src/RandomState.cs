using System;

/// <summary>
/// The saved state of a generator (see MyExtensions.Save). Restore gives a generator that goes on
/// with the very numbers the saved one would have drawn next.
/// </summary>
[Serializable]
public class RandomState
{
    public byte[] State;

    public RandomState(byte[] state)
    {
        State = state;
    }

    public System.Random Restore()
    {
        return new SaveableRandom(State);
    }
}
