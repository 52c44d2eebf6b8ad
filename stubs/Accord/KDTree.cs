// Stand-in for Accord.NET (not served by NuGet here): a k-d tree with nearest-neighbour search
// (built by median split, searched with pruning) and the Euclidean distance it measures with.
using System;
using Accord.Math.Distances;

namespace Accord.Math.Distances
{
    /// <summary>The Euclidean (L2) distance between two points.</summary>
    public readonly struct Euclidean
    {
        public double Distance(double[] x, double[] y)
        {
            if (x.Length != y.Length)
            {
                throw new ArgumentException("The points have different dimensions.", nameof(y));
            }

            double sum = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double d = x[i] - y[i];
                sum += d * d;
            }

            return System.Math.Sqrt(sum);
        }
    }
}

namespace Accord.Collections
{
    /// <summary>A node of a k-d tree: a point and the axis it splits on.</summary>
    public sealed class KDTreeNode
    {
        internal KDTreeNode(double[] position, int axis)
        {
            Position = position;
            Axis = axis;
        }

        public double[] Position { get; }

        internal int Axis { get; }

        internal KDTreeNode? Left { get; set; }

        internal KDTreeNode? Right { get; set; }
    }

    /// <summary>A k-d tree over points of one dimension.</summary>
    public sealed class KDTree
    {
        private readonly KDTreeNode _root;
        private readonly Euclidean _distance;
        private readonly int _dimensions;

        private KDTree(KDTreeNode root, int dimensions, Euclidean distance)
        {
            _root = root;
            _dimensions = dimensions;
            _distance = distance;
        }

        /// <summary>
        /// Builds a balanced tree: each node is the median of its points along the node's axis (depth modulo dimensions).
        /// With inPlace the points array is reordered; otherwise a copy of it is.
        /// </summary>
        public static KDTree FromData(double[][] points, Euclidean distance, bool inPlace = false)
        {
            if (points.Length == 0)
            {
                throw new ArgumentException("A k-d tree needs at least one point.", nameof(points));
            }

            int dimensions = points[0].Length;
            foreach (double[] point in points)
            {
                if (point.Length != dimensions)
                {
                    throw new ArgumentException("All points must have the same dimension.", nameof(points));
                }
            }

            double[][] work = inPlace ? points : (double[][])points.Clone();
            return new KDTree(Build(work, 0, work.Length, 0, dimensions)!, dimensions, distance);
        }

        private static KDTreeNode? Build(double[][] points, int start, int end, int depth, int dimensions)
        {
            if (start >= end)
            {
                return null;
            }

            int axis = depth % dimensions;
            Array.Sort(points, start, end - start, new AxisComparer(axis));
            int median = start + (end - start) / 2;

            return new KDTreeNode(points[median], axis)
            {
                Left = Build(points, start, median, depth + 1, dimensions),
                Right = Build(points, median + 1, end, depth + 1, dimensions),
            };
        }

        /// <summary>The node whose point is closest to position.</summary>
        public KDTreeNode Nearest(double[] position)
        {
            if (position.Length != _dimensions)
            {
                throw new ArgumentException($"The position must have {_dimensions} dimensions.", nameof(position));
            }

            KDTreeNode best = _root;
            double bestDistance = double.PositiveInfinity;
            Search(_root, position, ref best, ref bestDistance);
            return best;
        }

        private void Search(KDTreeNode? node, double[] position, ref KDTreeNode best, ref double bestDistance)
        {
            if (node == null)
            {
                return;
            }

            double distance = _distance.Distance(position, node.Position);
            if (distance < bestDistance)
            {
                best = node;
                bestDistance = distance;
            }

            double offset = position[node.Axis] - node.Position[node.Axis];
            KDTreeNode? near = offset < 0 ? node.Left : node.Right;
            KDTreeNode? far = offset < 0 ? node.Right : node.Left;

            Search(near, position, ref best, ref bestDistance);

            // The far side can only hold a closer point if the splitting plane is closer than the best so far.
            if (System.Math.Abs(offset) < bestDistance)
            {
                Search(far, position, ref best, ref bestDistance);
            }
        }

        private sealed class AxisComparer(int axis) : System.Collections.Generic.IComparer<double[]>
        {
            public int Compare(double[]? x, double[]? y) => x![axis].CompareTo(y![axis]);
        }
    }
}
