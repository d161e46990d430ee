/*
 * Pairs a start and an end integer position with a list of tinted groups that starts empty.
 */
using System.Collections.Generic;

public sealed class Edge
{
    public IntVector3 Start;
    public IntVector3 End;
    public List<TintedGroup> Groups = new List<TintedGroup>();

    public Edge(IntVector3 start, IntVector3 end)
    {
        this.Start = start;
        this.End = end;
    }
}
