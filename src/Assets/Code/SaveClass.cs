/*
 * Base for save records: Pack fills a TS from a live T, and Unpack writes the stored values back
 * into a T.
 */
using System;

[Serializable]
public abstract class SaveClass<T, TS>
{
    public abstract TS Pack(T obj);

    public abstract T Unpack(T obj);
}
