/*
 * Fixed-capacity buffer over a List that drops its earliest item when full, plus a TakeLast
 * extension that returns the final N items of any sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public sealed class CircularBuffer<T> : IEnumerable<T>
{
    private List<T> list;
    private int capacity;

    public CircularBuffer(int capacity)
    {
        list = new List<T>();
        this.capacity = capacity;
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

    public int Count
    {
        get { return list.Count; }
    }

    public T this[int index]
    {
        get
        {
            return list[index];
        }
        set
        {
            list[index] = value;
        }
    }

    public void Add(T item)
    {
        // At capacity, index 0 is removed before appending; capacity 3 holding a, b, c becomes b,
        // c, d after Add(d).
        if (list.Count == capacity)
        {
            list.RemoveAt(0);
        }
        list.Add(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
        return list.GetEnumerator();
    }
}

public static class Extensions
{
    public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> enumerable, int N)
    {
        // Count enumerates the sequence once and Skip enumerates it again; with 5 items and N 3 it
        // skips 2, and with N above the count it skips none.
        return enumerable.Skip(Math.Max(0, enumerable.Count() - N)).Take(N);
    }
}
