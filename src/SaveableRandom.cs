using System;

/// <summary>
/// A System.Random whose whole state is one 64-bit number (SplitMix64), so that it can be saved
/// with MyExtensions.Save and brought back with RandomState.Restore. A new one is seeded from
/// UnityEngine.Random, so seeding the engine's Random repeats it too.
/// </summary>
public class SaveableRandom : System.Random
{
    ulong state;

    public SaveableRandom()
    {
        state = (ulong)UnityEngine.Random.Range(0, int.MaxValue);
    }

    public SaveableRandom(byte[] state)
    {
        this.state = BitConverter.ToUInt64(state, 0);
    }

    public byte[] State
    {
        get { return BitConverter.GetBytes(state); }
    }

    ulong NextState()
    {
        state += 0x9E3779B97F4A7C15UL;
        ulong z = state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    protected override double Sample()
    {
        return (NextState() >> 11) * (1.0 / (1UL << 53));
    }

    // System.Random's other draws go through Sample; these two would not.
    public override int Next()
    {
        return Next(0, int.MaxValue);
    }

    public override int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
            throw new ArgumentOutOfRangeException("minValue");
        return (int)(minValue + (long)(Sample() * ((long)maxValue - minValue)));
    }
}
