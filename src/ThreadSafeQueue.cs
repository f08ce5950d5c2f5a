using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A queue that several threads may fill; enumeration walks a copy.
/// </summary>
public class ThreadSafeQueue<T> : IEnumerable<T>
{
    readonly Queue<T> _queue = new Queue<T>();

    public void Enqueue(T item)
    {
        lock (_queue) _queue.Enqueue(item);
    }

    public int Count
    {
        get { lock (_queue) return _queue.Count; }
    }

    public IEnumerator<T> GetEnumerator()
    {
        lock (_queue) return new List<T>(_queue).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
