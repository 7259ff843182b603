/*
 * Builds test geometry with a known answer: a height-field terrain mesh, and a copy moved by a
 * fixed rigid Motion that an alignment should undo.
 */
using System;
using Rhino.Geometry;

namespace ScanAlignRhino.Tests
{
    /// <summary>Test shapes: a bumpy, non-symmetric height field.</summary>
    internal static class Shapes
    {
        /// <summary>
        /// Two Gaussian bumps, centred at (12, 8) and (35, 25), plus a tilt and a ripple make the
        /// field non-symmetric, so only one pose fits it.
        /// </summary>
        public static double Height(double x, double y) =>
            8.0 * Math.Exp(-((x - 12) * (x - 12) + (y - 8) * (y - 8)) / 60.0)
            + 4.0 * Math.Exp(-((x - 35) * (x - 35) + (y - 25) * (y - 25)) / 30.0)
            + 0.08 * x + 0.03 * x * Math.Sin(y / 6.0);

        /// <summary>An n x n grid over 50 x 34 units, as quads.</summary>
        public static Mesh Terrain(int n = 40)
        {
            var mesh = new Mesh();
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // n must be at least 2; n = 1 gives 0/0, so every coordinate is NaN.
                    double x = 50.0 * i / (n - 1), y = 34.0 * j / (n - 1);
                    mesh.Vertices.Add(x, y, Height(x, y));
                }
            for (int j = 0; j + 1 < n; j++)
                for (int i = 0; i + 1 < n; i++)
                    mesh.Faces.AddFace(j * n + i, j * n + i + 1, (j + 1) * n + i + 1, (j + 1) * n + i);
            return mesh;
        }

        /// <summary>
        /// With column vectors the rightmost transform acts first: a 0.35 rad rotation about the
        /// axis (0.2, 0.3, 1) through (25, 17, 2), followed by a shift of (6, -4, 3).
        /// </summary>
        public static Transform Motion => Transform.Translation(new Vector3d(6, -4, 3)) * Transform.Rotation(0.35, new Vector3d(0.2, 0.3, 1), new Point3d(25, 17, 2));

        public static Mesh Moved(Mesh mesh, Transform motion)
        {
            var copy = mesh.DuplicateMesh();
            copy.Transform(motion);
            return copy;
        }
    }
}
