// Stand-in for RhinoCommon's basic geometry types (Rhino itself is not rebuilt): points,
// vectors, 4x4 transforms and bounding boxes, with the real math that ScanAlign calls.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

        public double DistanceToSquared(Point3d other) => (this - other).SquareLength;
        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));

        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }

        public static Vector3d Zero => new Vector3d(0, 0, 0);

        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);

        /// <summary>Scales to unit length; false, and unchanged, for a zero vector.</summary>
        public bool Unitize()
        {
            double length = Length;
            if (!(length > 0.0)) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
        public static Vector3d operator *(Vector3d v, double s) => s * v;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    /// <summary>A 4x4 matrix acting on column vectors: [row, column].</summary>
    public struct Transform
    {
        /// <summary>
        /// The 16 entries are read and written only through the indexer; RhinoCommon's Transform
        /// also exposes them as M00 to M33.
        /// </summary>
        private unsafe fixed double _m[16];

        public unsafe double this[int row, int column]
        {
            get => _m[row * 4 + column];
            set => _m[row * 4 + column] = value;
        }

        public static Transform Identity
        {
            get
            {
                var t = new Transform();
                for (int i = 0; i < 4; i++) t[i, i] = 1.0;
                return t;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t[0, 3] = motion.X; t[1, 3] = motion.Y; t[2, 3] = motion.Z;
            return t;
        }

        /// <summary>Right-handed rotation by angle (radians) about axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1.0 - c;
            var t = Identity;
            t[0, 0] = c + a.X * a.X * k; t[0, 1] = a.X * a.Y * k - a.Z * s; t[0, 2] = a.X * a.Z * k + a.Y * s;
            t[1, 0] = a.Y * a.X * k + a.Z * s; t[1, 1] = c + a.Y * a.Y * k; t[1, 2] = a.Y * a.Z * k - a.X * s;
            t[2, 0] = a.Z * a.X * k - a.Y * s; t[2, 1] = a.Z * a.Y * k + a.X * s; t[2, 2] = c + a.Z * a.Z * k;
            var center = new Vector3d(rotationCenter);
            var moved = center - t * center;
            t[0, 3] = moved.X; t[1, 3] = moved.Y; t[2, 3] = moved.Z;
            return t;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3];
            double y = t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3];
            double z = t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3];
            double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            return w != 0.0 && w != 1.0 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        /// <summary>Vectors ignore the translation column.</summary>
        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z,
            t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z,
            t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);

        /// <summary>Gauss-Jordan with partial pivoting; false when the matrix is singular.</summary>
        public bool TryGetInverse(out Transform inverse)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-14) { inverse = Identity; return false; }
                for (int j = 0; j < 8; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                double d = a[col, col];
                for (int j = 0; j < 8; j++) a[col, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0.0) continue;
                    double f = a[r, col];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                }
            }
            inverse = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) inverse[i, j] = a[i, 4 + j];
            return true;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points)
            {
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }

        public Vector3d Diagonal => Max - Min;
    }
}
