using System;

/// <summary>
/// Two values kept together; both can be changed in place. Lists of pairs are part of the save
/// data, hence the parameterless constructor for the save store.
/// </summary>
[Serializable]
public class Pair<T1, T2>
{
    public T1 First;
    public T2 Second;

    public Pair()
    {
    }

    public Pair(T1 first, T2 second)
    {
        First = first;
        Second = second;
    }
}
