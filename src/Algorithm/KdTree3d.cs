/*
 * Answers nearest and k-nearest neighbour queries over a fixed array of 3D points using a balanced
 * kd-tree built once in the constructor. Build sorts an index array, never the points, and splits
 * at the median on x, y and z in turn. Nodes are stored in a flat array whose Left and Right
 * fields hold child slots, with -1 meaning no child. Both searches descend first into the child on
 * the query's side and visit the other child only while the splitting plane is closer than the
 * current bound. The caller must not change the points afterwards, because the node layout depends
 * on their coordinates at build time.
 */
using System;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    public sealed class KdTree3d
    {
        private struct Node
        {
            /// <summary>
            /// PointIndex indexes _points, and Axis is 0, 1 or 2 for x, y or z.
            /// </summary>
            public int PointIndex;
            public int Axis;
            public int Left;
            public int Right;
        }

        private readonly Point3d[] _points;
        private readonly Node[] _nodes;
        private readonly int _root;

        public int Count { get { return _points.Length; } }

        public KdTree3d(Point3d[] points)
        {
            _points = points;
            // An empty input leaves _root at -1. FindNearest then returns index -1 with infinite
            // distance, and FindNearestK returns an empty array.
            if (points.Length == 0)
            {
                _nodes = Array.Empty<Node>();
                _root = -1;
                return;
            }
            _nodes = new Node[points.Length];
            int[] indices = new int[points.Length];
            for (int i = 0; i < points.Length; i++) indices[i] = i;
            int nextSlot = 0;
            _root = Build(indices, 0, indices.Length, 0, ref nextSlot);
        }

        /// <summary>
        /// Slots are handed out in preorder, with a parent's slot reserved before its children's.
        /// The root therefore takes slot 0, and each point fills exactly one of the n slots. For a
        /// range of 5 indices the median sits at start + 2, giving two indices to each subtree.
        /// </summary>
        private int Build(int[] indices, int start, int end, int depth, ref int nextSlot)
        {
            if (start >= end) return -1;
            int axis = depth % 3;
            int len = end - start;
            // Sorting every subrange costs O(n log n) per tree level. Equal coordinates may land
            // on both sides of the median; the search handles this by descending left when diff is
            // zero or less and still checking the far side when diff is zero.
            Array.Sort(indices, start, len, Comparer(axis));
            int mid = start + len / 2;
            int slot = nextSlot++;
            int leftChild = Build(indices, start, mid, depth + 1, ref nextSlot);
            int rightChild = Build(indices, mid + 1, end, depth + 1, ref nextSlot);
            _nodes[slot] = new Node { PointIndex = indices[mid], Axis = axis, Left = leftChild, Right = rightChild };
            return slot;
        }

        private System.Collections.Generic.IComparer<int> Comparer(int axis)
        {
            // A new comparer is created on each call. It captures the axis and compares only that
            // coordinate.
            return System.Collections.Generic.Comparer<int>.Create((a, b) => Coordinate(_points[a], axis).CompareTo(Coordinate(_points[b], axis)));
        }

        private static double Coordinate(Point3d p, int axis)
        {
            switch (axis) { case 0: return p.X; case 1: return p.Y; default: return p.Z; }
        }

        public void FindNearest(Point3d query, out int index, out double distance)
        {
            index = -1;
            distance = double.PositiveInfinity;
            if (_root < 0) return;
            SearchNearest(_root, query, ref index, ref distance);
        }

        private void SearchNearest(int nodeIndex, Point3d query, ref int bestIndex, ref double bestDistance)
        {
            if (nodeIndex < 0) return;
            Node node = _nodes[nodeIndex];
            Point3d p = _points[node.PointIndex];
            double d = query.DistanceTo(p);
            // The strict less-than keeps the first point found among equal distances.
            if (d < bestDistance) { bestDistance = d; bestIndex = node.PointIndex; }
            double q = Coordinate(query, node.Axis);
            double v = Coordinate(p, node.Axis);
            double diff = q - v;
            int near = diff <= 0 ? node.Left : node.Right;
            int far = diff <= 0 ? node.Right : node.Left;
            SearchNearest(near, query, ref bestIndex, ref bestDistance);
            // Skipping the far child when |diff| is not below the best distance is exact, because
            // any point beyond the splitting plane is at least |diff| away. For example, with a
            // split on x at 3 and a query at x 5, diff is 2. If the right side yields a best of
            // 1.5, the left side, whose points all have x ≤ 3, is skipped.
            if (Math.Abs(diff) < bestDistance) SearchNearest(far, query, ref bestIndex, ref bestDistance);
        }

        /// <summary>
        /// Returns up to k (index, distance) pairs in ascending distance. Fewer are returned when
        /// the tree holds fewer than k points, and none for k ≤ 0 or an empty tree.
        /// </summary>
        public (int index, double distance)[] FindNearestK(Point3d query, int k)
        {
            if (_root < 0 || k <= 0) return Array.Empty<(int, double)>();
            var heap = new BoundedMaxHeap(k);
            SearchNearestK(_root, query, heap);
            return heap.ToSortedArray();
        }

        private void SearchNearestK(int nodeIndex, Point3d query, BoundedMaxHeap heap)
        {
            if (nodeIndex < 0) return;
            Node node = _nodes[nodeIndex];
            Point3d p = _points[node.PointIndex];
            double d = query.DistanceTo(p);
            heap.Add(node.PointIndex, d);
            double q = Coordinate(query, node.Axis);
            double v = Coordinate(p, node.Axis);
            double diff = q - v;
            int near = diff <= 0 ? node.Left : node.Right;
            int far = diff <= 0 ? node.Right : node.Left;
            SearchNearestK(near, query, heap);
            // Until k candidates are held there is no bound yet, so the far side is always
            // searched.
            if (!heap.IsFull || Math.Abs(diff) < heap.WorstDistance) SearchNearestK(far, query, heap);
        }

        /// <summary>
        /// Holds the k closest candidates seen so far, with the farthest at item 0. Before it
        /// fills, items are re-sorted in descending order after each add, which keeps the largest
        /// first. On reaching capacity, BuildHeap establishes the max-heap so later adds replace
        /// the root and sift down in O(log k).
        /// </summary>
        private sealed class BoundedMaxHeap
        {
            private readonly int _capacity;
            private readonly (int index, double distance)[] _items;
            private int _count;

            public BoundedMaxHeap(int capacity)
            {
                _capacity = capacity;
                _items = new (int, double)[capacity];
            }

            public bool IsFull { get { return _count >= _capacity; } }
            public double WorstDistance { get { return _count > 0 ? _items[0].distance : double.PositiveInfinity; } }

            public void Add(int index, double distance)
            {
                if (_count < _capacity)
                {
                    _items[_count] = (index, distance);
                    _count++;
                    if (_count == _capacity) BuildHeap();
                    else if (_count > 1) SortDescending();
                }
                else if (distance < _items[0].distance)
                {
                    // A candidate replaces the current worst only if it is strictly closer, so at
                    // equal distance the earlier point stays.
                    _items[0] = (index, distance);
                    SiftDown(0);
                }
            }

            private void SortDescending()
            {
                Array.Sort(_items, 0, _count, System.Collections.Generic.Comparer<(int index, double distance)>.Create((a, b) => b.distance.CompareTo(a.distance)));
            }

            private void BuildHeap()
            {
                // The loop starts at the last parent. With capacity 1 it does not run, and a
                // single item is already a heap.
                for (int i = _capacity / 2 - 1; i >= 0; i--) SiftDown(i);
            }

            private void SiftDown(int i)
            {
                while (true)
                {
                    int l = 2 * i + 1, r = 2 * i + 2, m = i;
                    if (l < _count && _items[l].distance > _items[m].distance) m = l;
                    if (r < _count && _items[r].distance > _items[m].distance) m = r;
                    if (m == i) return;
                    var tmp = _items[i];
                    _items[i] = _items[m];
                    _items[m] = tmp;
                    i = m;
                }
            }

            public (int index, double distance)[] ToSortedArray()
            {
                var arr = new (int index, double distance)[_count];
                Array.Copy(_items, arr, _count);
                // Sorts a copy in ascending distance, leaving the heap itself unchanged.
                Array.Sort(arr, (a, b) => a.distance.CompareTo(b.distance));
                return arr;
            }
        }
    }
}
