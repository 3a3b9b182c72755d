using System;
using System.Collections.Generic;

// A terrain chunk was asked for a vertex it does not have; args collect the sizes for the log.
public class ChunkException : Exception
{
    public Dictionary<string, object> args = new Dictionary<string, object>();

    public ChunkException(string chunk, int x, int z) : base("No vertex " + x + "," + z + " in " + chunk)
    {
        args.Add("x", x);
        args.Add("z", z);
    }
}
