/*
 * Models a scan result as nodes that each know their parent and their children, with typed
 * attributes keyed by name. The node subclasses carry no members of their own; only their type
 * tells object, archive, detection and info nodes apart. ScanTree keeps a separate flat list in
 * the order of insertion, and that list is what enumeration yields. The parent and child links are
 * made apart from that list.
 */
using System.Collections;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Tree
{
    public class StringNodeAttr : NodeAttr
    {
        public readonly string Text;
        public StringNodeAttr(string text) => Text = text;
        public override string GetValue() => Text;
    }

    public class NumberNodeAttr : NodeAttr
    {
        public readonly long Number;
        public NumberNodeAttr(long number) => Number = number;
        /// <summary>
        /// Formats with the invariant culture, so the text does not depend on the current culture.
        /// </summary>
        public override string GetValue() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>One node of a scan result: an object, archive, detection or info, with named attributes.</summary>
    public class ScanNode
    {
        public readonly ScanNode Parent;
        public readonly List<ScanNode> Children = new();
        /// <summary>
        /// Keyed by name, so adding an attribute whose name already exists replaces the old one
        /// rather than adding a second.
        /// </summary>
        public readonly Dictionary<string, NodeAttr> Attrs = new();
        /// <summary>Engine context the node is linked to while the scan runs.</summary>
        public PKLAV_Context Context;

        public ScanNode(ScanNode parent) => Parent = parent;

        /// <summary>The attribute of that name, or null.</summary>
        public NodeAttr this[string name] => Attrs.GetValueOrDefault(name);

        public void AddChild(ScanNode node) => Children.Add(node);
        public void AddAttr(string name, string value) => Attrs[name] = new StringNodeAttr(value);
        public void AddAttr(string name, long value) => Attrs[name] = new NumberNodeAttr(value);

        /// <summary>
        /// Prints the node type's name and then each attribute as key=value, separated by commas,
        /// in the dictionary's enumeration order.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {string.Join(", ", Attrs.Select(x => $"{x.Key}={x.Value}"))}";
    }

    public class RootNode : ScanNode
    {
        public RootNode() : base(null) { }
    }

    public class ObjectNode : ScanNode
    {
        public ObjectNode(ScanNode parent) : base(parent) { }
    }

    public class ArchiveNode : ScanNode
    {
        public ArchiveNode(ScanNode parent) : base(parent) { }
    }

    public class DetectNode : ScanNode
    {
        public DetectNode(ScanNode parent) : base(parent) { }
    }

    public class InfoNode : ScanNode
    {
        public InfoNode(ScanNode parent) : base(parent) { }
    }

    /// <summary>The nodes of one scan in the order they were added, the root first.</summary>
    public class ScanTree : IEnumerable<ScanNode>
    {
        public readonly RootNode Root;
        /// <summary>
        /// This flat list is separate from the Children links. Adding a node here does not attach
        /// it to any parent, and attaching a child does not add it here.
        /// </summary>
        private readonly List<ScanNode> Nodes = new();

        public ScanTree(RootNode root)
        {
            Root = root;
            // The root goes in first, so enumeration starts with it and any nodes added later
            // follow in the order they were added.
            Nodes.Add(root);
        }

        public void Add(ScanNode node) => Nodes.Add(node);

        public IEnumerator<ScanNode> GetEnumerator() => Nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
