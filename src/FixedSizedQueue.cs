using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A queue that keeps at most MaxSize items: enqueueing past that drops the oldest.
/// Enumerates from the oldest to the newest.
/// </summary>
public class FixedSizedQueue<T> : IEnumerable<T>
{
    public int MaxSize;
    readonly Queue<T> queue = new Queue<T>();

    public FixedSizedQueue(int maxSize)
    {
        MaxSize = maxSize;
    }

    public void Enqueue(T item)
    {
        queue.Enqueue(item);
        while (queue.Count > MaxSize)
            queue.Dequeue();
    }

    public IEnumerator<T> GetEnumerator()
    {
        return queue.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
