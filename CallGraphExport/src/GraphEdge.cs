/*
 * Holds one directed edge between two graph nodes plus a name-to-value attribute map, written out
 * as edgeattrs rows.
 */
using System.Collections.Generic;

namespace CallGraphExport
{
    public class GraphEdge
    {
        public GraphNode From;

        public GraphNode To;

        public Dictionary<string, object> Attributes = new Dictionary<string, object>();

        public GraphEdge(GraphNode from, GraphNode to)
        {
            this.From = from;
            this.To = to;
        }
    }
}
