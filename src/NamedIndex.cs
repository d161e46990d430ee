/*
 * Pairs an integer index with a name, and the constructor sets both.
 */
using System;

public sealed class NamedIndex
{
    public int Index;
    public string Name;

    public NamedIndex(int index, string name)
    {
        Index = index;
        Name = name;
    }
}
