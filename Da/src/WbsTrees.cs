using System;

namespace WbsTrees
{
    /// <summary>
    /// A node of the WBS tree in the side pane: its id (unique in the tree), name, the activities
    /// (unified ids) directly under it, its children, and whether it is open.
    /// </summary>
    [Serializable]
    public sealed class WbsNodeView
    {
        public WbsNodeView(int id, string name, int[] activityIds, WbsNodeView[] children, bool isExpanded)
        {
            this.Id = id;
            this.Name = name;
            this.ActivityIds = activityIds;
            this.Children = children;
            this.IsExpanded = isExpanded;
        }

        public int Id { get; }
        public string Name { get; }
        public int[] ActivityIds { get; }
        public WbsNodeView[] Children { get; }
        public bool IsExpanded { get; }

        /// <summary>The tree with each node's IsExpanded taken from isOpen.</summary>
        public WbsNodeView WithExpansion(Func<int, bool> isOpen)
        {
            var children = new WbsNodeView[Children.Length];
            for (int i = 0; i < children.Length; i++)
            {
                children[i] = Children[i].WithExpansion(isOpen);
            }
            return new WbsNodeView(Id, Name, ActivityIds, children, isOpen(Id));
        }

        /// <summary>This node's id and those of every node below it.</summary>
        public System.Collections.Generic.IEnumerable<int> AllIds()
        {
            yield return Id;
            foreach (WbsNodeView child in Children)
            {
                foreach (int id in child.AllIds())
                {
                    yield return id;
                }
            }
        }
    }
}
