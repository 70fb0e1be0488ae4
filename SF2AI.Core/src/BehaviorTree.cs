using System.Collections.Generic;

namespace SF2AI.Core
{
    /// <summary>A behavior-tree node as the visual panel shows it: its structure and what it did on its last tick.</summary>
    public class BTNodeView
    {
        readonly List<BTNodeView> _children = new List<BTNodeView>();

        public double LastTickTime { get; set; } = -1;      // seconds; -1 = never ticked
        public long LastTickFrame { get; set; } = -1;       // frame it last ticked; <0 = never ticked

        public BTNodeView(string name, BTNodeKind kind)
        {
            Name = name;
            Kind = kind;
        }

        public string Name { get; }
        public BTNodeKind Kind { get; }
        public BTStatus Status { get; set; }
        public BTNodeView Parent { get; private set; }
        public IReadOnlyList<BTNodeView> Children => _children;

        /// <summary>
        /// Sets the child's parent and returns this parent, so calls chain: root.Add(a).Add(b)
        /// gives root two children.
        /// </summary>
        public BTNodeView Add(BTNodeView child) { child.Parent = this; _children.Add(child); return this; }

        /// <summary>
        /// A never-ticked node matches only when asked about frame -1.
        /// </summary>
        public bool TickedOn(long frame) => LastTickFrame == frame;

        /// <summary>
        /// Pre-order: a node comes before its children, and children come in insertion order.
        /// </summary>
        public IEnumerable<BTNodeView> DepthFirst()
        {
            yield return this;
            foreach (var c in _children)
                foreach (var d in c.DepthFirst()) yield return d;
        }
    }
}
