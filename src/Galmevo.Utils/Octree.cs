using System;
using System.Collections.Generic;

namespace Galmevo.Utils
{
    /// <summary>An item stored in an Octree: a position and the object it stands for.</summary>
    public interface IOctreeLeaf
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        object LeafObject { get; }
    }

    /// <summary>
    /// An axis-aligned box: Left/Right bound X, Back/Front bound Y and Bottom/Top bound Z.
    /// </summary>
    public class OctreeBox
    {
        public double Left, Right, Back, Front, Bottom, Top;

        public OctreeBox(double xMax, double xMin, double yMax, double yMin, double zMax, double zMin)
        {
            Right = xMax;
            Left = xMin;
            Front = yMax;
            Back = yMin;
            Top = zMax;
            Bottom = zMin;
        }

        /// <summary>True when the point lies inside the box or on its faces.</summary>
        public bool pointWithinBounds(double x, double y, double z)
        {
            return x >= Left && x <= Right && y >= Back && y <= Front && z >= Bottom && z <= Top;
        }
    }

    /// <summary>
    /// A node of an Octree. A node holds leaves until it has more than the tree's maximum, then
    /// splits into eight children (unless it is already at the minimum size).
    /// </summary>
    public class OctreeNode
    {
        private readonly Octree _Tree;
        private readonly OctreeBox _Bounds;
        private readonly double _MidX, _MidY, _MidZ;
        private List<IOctreeLeaf> _Leaves = new List<IOctreeLeaf>();
        private OctreeNode[] _Children;

        internal OctreeNode(Octree tree, OctreeBox bounds)
        {
            _Tree = tree;
            _Bounds = bounds;
            _MidX = (bounds.Left + bounds.Right) / 2.0;
            _MidY = (bounds.Back + bounds.Front) / 2.0;
            _MidZ = (bounds.Bottom + bounds.Top) / 2.0;
        }

        /// <summary>True when no leaf is stored in this node or under it.</summary>
        public bool isEmpty()
        {
            if (_Children == null)
                return _Leaves.Count == 0;
            foreach (OctreeNode child in _Children)
            {
                if (!child.isEmpty())
                    return false;
            }
            return true;
        }

        /// <summary>The leaf stored in or under this node nearest to the point, or null.</summary>
        public IOctreeLeaf GetNode(double x, double y, double z)
        {
            IOctreeLeaf best = null;
            double bestDist = double.MaxValue;
            FindNearest(x, y, z, ref best, ref bestDist);
            return best;
        }

        private void FindNearest(double x, double y, double z, ref IOctreeLeaf best, ref double bestDist)
        {
            if (_Children != null)
            {
                foreach (OctreeNode child in _Children)
                    child.FindNearest(x, y, z, ref best, ref bestDist);
                return;
            }
            foreach (IOctreeLeaf leaf in _Leaves)
            {
                double dx = leaf.X - x, dy = leaf.Y - y, dz = leaf.Z - z;
                double d = dx * dx + dy * dy + dz * dz;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = leaf;
                }
            }
        }

        internal bool Add(IOctreeLeaf leaf)
        {
            if (_Children != null)
                return ChildFor(leaf.X, leaf.Y, leaf.Z).Add(leaf);
            if (!_Tree.AllowDuplicates)
            {
                foreach (IOctreeLeaf other in _Leaves)
                {
                    if (other.X == leaf.X && other.Y == leaf.Y && other.Z == leaf.Z)
                        return false;
                }
            }
            _Leaves.Add(leaf);
            if (_Leaves.Count > _Tree.MaxItems
                && _Bounds.Right - _Bounds.Left > _Tree.MinSize
                && _Bounds.Front - _Bounds.Back > _Tree.MinSize
                && _Bounds.Top - _Bounds.Bottom > _Tree.MinSize)
                Split();
            return true;
        }

        private void Split()
        {
            OctreeBox b = _Bounds;
            _Children = new OctreeNode[8];
            for (int i = 0; i < 8; i++)
            {
                bool hiX = (i & 1) != 0, hiY = (i & 2) != 0, hiZ = (i & 4) != 0;
                _Children[i] = new OctreeNode(_Tree, new OctreeBox(
                    hiX ? b.Right : _MidX, hiX ? _MidX : b.Left,
                    hiY ? b.Front : _MidY, hiY ? _MidY : b.Back,
                    hiZ ? b.Top : _MidZ, hiZ ? _MidZ : b.Bottom));
            }
            List<IOctreeLeaf> leaves = _Leaves;
            _Leaves = new List<IOctreeLeaf>();
            foreach (IOctreeLeaf leaf in leaves)
                ChildFor(leaf.X, leaf.Y, leaf.Z)._Leaves.Add(leaf);
        }

        private OctreeNode ChildFor(double x, double y, double z)
        {
            int i = (x >= _MidX ? 1 : 0) | (y >= _MidY ? 2 : 0) | (z >= _MidZ ? 4 : 0);
            return _Children[i];
        }

        /// <summary>The deepest node whose box holds the point.</summary>
        internal OctreeNode Find(double x, double y, double z)
        {
            return _Children == null ? this : ChildFor(x, y, z).Find(x, y, z);
        }

        internal int Count()
        {
            if (_Children == null)
                return _Leaves.Count;
            int n = 0;
            foreach (OctreeNode child in _Children)
                n += child.Count();
            return n;
        }
    }

    /// <summary>
    /// A point octree over a fixed box. Leaves outside the box are refused.
    /// </summary>
    public class Octree
    {
        private readonly OctreeNode _Root;

        internal readonly int MaxItems;
        internal readonly double MinSize;
        internal readonly bool AllowDuplicates;

        /// <param name="bounds">the box the tree covers</param>
        /// <param name="maxItems">leaves a node holds before it splits</param>
        /// <param name="minSize">nodes whose sides are this small or smaller do not split</param>
        /// <param name="allowDuplicates">whether several leaves may share one position</param>
        public Octree(OctreeBox bounds, int maxItems, double minSize, bool allowDuplicates)
        {
            TreeBounds = bounds;
            MaxItems = maxItems;
            MinSize = minSize;
            AllowDuplicates = allowDuplicates;
            _Root = new OctreeNode(this, bounds);
        }

        public OctreeBox TreeBounds { get; }

        /// <summary>Adds a leaf; false when it lies outside the tree or duplicates one not allowed.</summary>
        public bool AddNode(IOctreeLeaf leaf)
        {
            if (!TreeBounds.pointWithinBounds(leaf.X, leaf.Y, leaf.Z))
                return false;
            return _Root.Add(leaf);
        }

        /// <summary>The smallest node holding the point, or null when it lies outside the tree.</summary>
        public OctreeNode FindNode(double x, double y, double z)
        {
            if (!TreeBounds.pointWithinBounds(x, y, z))
                return null;
            return _Root.Find(x, y, z);
        }

        /// <summary>The number of leaves stored.</summary>
        public int NodeCount()
        {
            return _Root.Count();
        }
    }
}
