using System.Collections.Generic;

namespace CallGraphExport
{
    /// <summary>
    /// A node of the containment tree. The constructor records its name as the "name" attribute
    /// and registers it in its parent's Children under that name.
    /// </summary>
    public class GraphNode
    {
        public GraphNode Parent;

        public int Kind;

        public int Id;

        public Dictionary<string, GraphNode> Children = new Dictionary<string, GraphNode>();

        public Dictionary<string, object> Attributes = new Dictionary<string, object>();

        public GraphNode(string name, GraphNode parent, int kind)
        {
            this.Parent = parent;
            this.Kind = kind;
            this.Attributes["name"] = name;
            if (parent != null)
            {
                parent.Children[name] = this;
            }
        }
    }
}
