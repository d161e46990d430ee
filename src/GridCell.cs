/*
 * Holds the linked list of grid entries that belong to one cell.
 */
using System.Collections.Generic;

public sealed class GridCell
{
    public LinkedList<GridEntry> Entries = new LinkedList<GridEntry>();
}
