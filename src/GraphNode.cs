/*
 * Graph node holding two public payloads plus private lists of inbound and outbound neighbour
 * nodes.
 */
using System.Collections.Generic;

public sealed class GraphNode {
    public ChunkColumn Primary; public SByteVector Secondary;
    private LinkedList<GraphNode> inbound; private LinkedList<GraphNode> outbound;
}
