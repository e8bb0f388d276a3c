using System;

/// <summary>
/// Three values kept together; stored in the save data like Pair.
/// </summary>
[Serializable]
public class Trio<T1, T2, T3>
{
    public T1 First;
    public T2 Second;
    public T3 Third;

    public Trio()
    {
    }

    public Trio(T1 first, T2 second, T3 third)
    {
        First = first;
        Second = second;
        Third = third;
    }
}
