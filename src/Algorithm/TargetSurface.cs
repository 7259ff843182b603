using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    /// <summary>
    /// The target as sampled points with unit normals. Nearest answers with the closest sample,
    /// so the density of the samples bounds the accuracy of every distance.
    /// </summary>
    public sealed class TargetSurface
    {
        private readonly Point3d[] _points;
        private readonly Vector3d[] _normals;
        private readonly KdTree3d _tree;

        /// <summary>
        /// The arrays are kept by reference and must be parallel.
        /// </summary>
        public TargetSurface(Point3d[] points, Vector3d[] normals)
        {
            _points = points;
            _normals = normals;
            _tree = new KdTree3d(points);
        }

        public void Nearest(Point3d query, out Point3d point, out Vector3d normal, out double distance)
        {
            _tree.FindNearest(query, out int index, out distance);
            point = _points[index];
            normal = _normals[index];
        }
    }
}
