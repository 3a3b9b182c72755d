/*
 * Keeps its items in the public data array with Count as the used length, so callers may loop over
 * data directly. Capacity doubles when full, and removal shifts the tail down so items stay packed
 * and in order.
 */
using System;

// A growable array whose items the code reads straight from data[0..Count).
public class ArrayExt<T>
{
    public T[] data;
    public int Count;

    public ArrayExt(int capacity)
    {
        data = new T[capacity];
    }

    public void Add(T item)
    {
        // A capacity of 0 grows to 1, then to 2, 4 and 8.
        if (Count == data.Length)
            Array.Resize(ref data, Math.Max(1, data.Length * 2));
        data[Count++] = item;
    }

    public void RemoveAt(int i)
    {
        Array.Copy(data, i + 1, data, i, --Count - i);
        data[Count] = default(T);
    }

    public bool Remove(T item)
    {
        int i = IndexOf(item);
        if (i >= 0)
            RemoveAt(i);
        return i >= 0;
    }

    public int IndexOf(T item) { return Array.IndexOf(data, item, 0, Count); }
    public bool Contains(T item) { return IndexOf(item) >= 0; }
    public void Clear() { Array.Clear(data, 0, Count); Count = 0; }
    public void ClearFast() { Count = 0; }
    public int RandomIdx() { return UnityEngine.Random.Range(0, Count); }
    public T RandomElement() { return data[RandomIdx()]; }
}
