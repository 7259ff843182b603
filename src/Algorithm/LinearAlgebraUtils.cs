/*
 * Provides the rigid-registration math used elsewhere on Rhino points and Math.NET matrices:
 * weighted best-fit rigid transforms via SVD of a cross-covariance, robust residual weighting,
 * order statistics, a robust principal-axes frame and an enumeration of axis-aligned rotations.
 * Rotations are built as Math.NET 3x3 matrices and moved into and out of Rhino Transforms through
 * MakeTransform, RotationPart and TranslationPart. PrincipalAxes chains GeometricMedian, Quantile
 * and Centroid before its eigen-decomposition. All members are static and share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    public static class LinearAlgebraUtils
    {
        /// <summary>
        /// Equals the double-precision machine epsilon (2^-52). It is the threshold for a zero
        /// rotation angle and a degenerate weight total, the floor for distances in GeometricMedian
        /// and the lower bound of the robust scale.
        /// </summary>
        public const double Epsilon = 2.220446049250313E-16;

        /// <summary>
        /// Applies the full transform, translation included, to each point and returns a new array,
        /// leaving the input array untouched.
        /// </summary>
        public static Point3d[] TransformPoints(Point3d[] points, Transform matrix)
        {
            var result = new Point3d[points.Length];
            for (int i = 0; i < points.Length; i++)
                result[i] = matrix * points[i];
            return result;
        }

        /// <summary>
        /// Transform times Vector3d uses only the linear part, so translation is ignored; each
        /// result is then rescaled to unit length. This gives correct normals only while that
        /// linear part is a rotation.
        /// </summary>
        public static Vector3d[] TransformNormalsRigid(Vector3d[] normals, Transform matrix)
        {
            var result = new Vector3d[normals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                var transformed = matrix * normals[i];
                transformed.Unitize();
                result[i] = transformed;
            }
            return result;
        }

        /// <summary>
        /// Starts from identity so the bottom row stays 0 0 0 1; only the upper-left 3x3 of
        /// rotation is read and the translation fills the last column.
        /// </summary>
        public static Transform MakeTransform(Matrix<double> rotation, Vector3d translation)
        {
            var result = Transform.Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = rotation[i, j];
            result[0, 3] = translation.X;
            result[1, 3] = translation.Y;
            result[2, 3] = translation.Z;
            return result;
        }

        /// <summary>
        /// Copies only the upper-left 3x3; any translation in t is dropped.
        /// </summary>
        public static Matrix<double> RotationPart(Transform t)
        {
            var m = DenseMatrix.Create(3, 3, 0.0);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] = t[i, j];
            return m;
        }

        public static Vector3d TranslationPart(Transform t) =>
            new Vector3d(t[0, 3], t[1, 3], t[2, 3]);

        /// <summary>
        /// The input is axis times angle in radians, e.g. (0,0,π/2) gives a 90° turn about Z.
        /// Lengths at or below Epsilon return identity so the division by the length never hits
        /// zero.
        /// </summary>
        public static Transform RotationFromAxisAngle(Vector3d rotationVector)
        {
            double angle = rotationVector.Length;
            if (angle <= Epsilon)
                return Transform.Identity;
            var axis = rotationVector / angle;
            return Transform.Rotation(angle, axis, Point3d.Origin);
        }

        /// <summary>
        /// Builds x → R(x − c) + c + t, i.e. rotate about center then translate, by setting the
        /// translation column to c + t − Rc. Example: R = 90° about Z, c = (1,0,0), t = 0 gives Rc
        /// = (0,1,0), correction (1,−1,0), so c maps to itself. Any translation already in rotation
        /// is overwritten.
        /// </summary>
        public static Transform RigidDeltaAboutCenter(Transform rotation, Vector3d translation, Point3d center)
        {
            var c = new Vector3d(center.X, center.Y, center.Z);
            var rotatedCenter = rotation * c;
            var correction = c + translation - rotatedCenter;
            // Transform is a struct, so this is a copy and the caller's rotation is not modified.
            var transform = rotation;
            transform[0, 3] = correction.X;
            transform[1, 3] = correction.Y;
            transform[2, 3] = correction.Z;
            return transform;
        }

        /// <summary>
        /// U·Vᵀ from the SVD is the nearest orthogonal matrix. When its determinant is negative (a
        /// reflection), the last column of U is negated so the result is a proper rotation with
        /// determinant +1.
        /// </summary>
        public static Matrix<double> OrthonormalizeRotation(Matrix<double> rotation)
        {
            var svd = rotation.Svd();
            var orthonormal = svd.U * svd.VT;
            if (orthonormal.Determinant() < 0)
            {
                var u = svd.U.Clone();
                for (int i = 0; i < 3; i++)
                    u[i, 2] *= -1.0;
                orthonormal = u * svd.VT;
            }
            return orthonormal;
        }

        /// <summary>
        /// Weighted Kabsch fit: returns the rigid transform mapping each source point onto its
        /// target while minimizing the weighted sum of squared distances.
        /// </summary>
        public static Transform BestFitRigid(Point3d[] source, Point3d[] target, double[] weights = null)
        {
            if (source.Length != target.Length || source.Length < 3)
                throw new ArgumentException("Servono almeno 3 coppie di punti corrispondenti.");
            int count = source.Length;
            if (weights == null)
            {
                weights = new double[count];
                for (int i = 0; i < count; i++)
                    weights[i] = 1.0;
            }

            double total = 0.0;
            var normalized = new double[count];
            for (int i = 0; i < count; i++)
            {
                // Negative weights are clamped to zero, so they exclude a pair rather than push it
                // away.
                double w = Math.Max(weights[i], 0.0);
                normalized[i] = w;
                total += w;
            }
            if (total <= Epsilon)
                throw new InvalidOperationException("I pesi delle corrispondenze sono degeneri.");
            // Normalizing makes the centers below weighted means; e.g. weights {1,3} become
            // {0.25,0.75}.
            for (int i = 0; i < count; i++)
                normalized[i] /= total;

            var sourceCenter = new Point3d(0.0, 0.0, 0.0);
            var targetCenter = new Point3d(0.0, 0.0, 0.0);
            for (int i = 0; i < count; i++)
            {
                sourceCenter += normalized[i] * new Vector3d(source[i]);
                targetCenter += normalized[i] * new Vector3d(target[i]);
            }

            // Accumulates H = Σ w·a·bᵀ with centered source along rows and centered target along
            // columns, the cross-covariance whose SVD yields the rotation.
            var h = DenseMatrix.Create(3, 3, 0.0);
            for (int i = 0; i < count; i++)
            {
                var a = source[i] - sourceCenter;
                var b = target[i] - targetCenter;
                double w = normalized[i];
                h[0, 0] += w * a.X * b.X; h[0, 1] += w * a.X * b.Y; h[0, 2] += w * a.X * b.Z;
                h[1, 0] += w * a.Y * b.X; h[1, 1] += w * a.Y * b.Y; h[1, 2] += w * a.Y * b.Z;
                h[2, 0] += w * a.Z * b.X; h[2, 1] += w * a.Z * b.Y; h[2, 2] += w * a.Z * b.Z;
            }

            var svd = h.Svd();
            // R = V·Uᵀ rotates centered source onto centered target.
            var rotation = svd.VT.Transpose() * svd.U.Transpose();
            // A negative determinant means the best orthogonal fit is a reflection; negating the
            // last row of VT (the last column of V) turns it into the closest proper rotation.
            if (rotation.Determinant() < 0)
            {
                var vt = svd.VT.Clone();
                for (int i = 0; i < 3; i++)
                    vt[2, i] *= -1.0;
                rotation = vt.Transpose() * svd.U.Transpose();
            }

            var sourceCenterVector = new Vector3d(sourceCenter);
            var rotatedSourceCenter = ApplyRotation(rotation, sourceCenterVector);
            // t = targetCenter − R·sourceCenter makes the weighted centers coincide after the
            // transform.
            var translation = new Vector3d(targetCenter) - rotatedSourceCenter;
            return MakeTransform(rotation, translation);
        }

        /// <summary>
        /// Multiplies by only the upper-left 3x3 of rotation, with no translation.
        /// </summary>
        public static Vector3d ApplyRotation(Matrix<double> rotation, Vector3d v) =>
            new Vector3d(
                rotation[0, 0] * v.X + rotation[0, 1] * v.Y + rotation[0, 2] * v.Z,
                rotation[1, 0] * v.X + rotation[1, 1] * v.Y + rotation[1, 2] * v.Z,
                rotation[2, 0] * v.X + rotation[2, 1] * v.Y + rotation[2, 2] * v.Z);

        /// <summary>
        /// Cauchy-style weights: scale is 1.4826·MAD of the absolute residuals, floored at 10% of
        /// their median and at Epsilon so it cannot collapse when most residuals are equal. Each
        /// weight is 1/(1+u²) with u = r/(2.5·scale); with scale 1, r = 0, 2.5 and 5 give 1, 0.5
        /// and 0.2. An empty input gives an empty result.
        /// </summary>
        public static double[] RobustWeights(double[] residuals)
        {
            int n = residuals.Length;
            var absValues = new double[n];
            for (int i = 0; i < n; i++)
                absValues[i] = Math.Abs(residuals[i]);
            double med = Median(absValues);
            var deviations = new double[n];
            for (int i = 0; i < n; i++)
                deviations[i] = Math.Abs(absValues[i] - med);
            double mad = Median(deviations);
            double scale = Math.Max(1.4826 * mad, Math.Max(med * 0.1, Epsilon));

            var weights = new double[n];
            for (int i = 0; i < n; i++)
            {
                double u = residuals[i] / (2.5 * scale);
                weights[i] = 1.0 / (1.0 + u * u);
            }
            return weights;
        }

        /// <summary>
        /// Sorts a clone so the caller's array keeps its order. Empty input returns 0. Example:
        /// {3,1,2,4} sorts to {1,2,3,4}, mid = 2, result 0.5·(2+3) = 2.5.
        /// </summary>
        public static double Median(double[] values)
        {
            if (values.Length == 0) return 0.0;
            var sorted = (double[])values.Clone();
            Array.Sort(sorted);
            int mid = sorted.Length / 2;
            return sorted.Length % 2 == 0 ? 0.5 * (sorted[mid - 1] + sorted[mid]) : sorted[mid];
        }

        /// <summary>
        /// Linear interpolation between neighbouring order statistics; q must lie in [0,1] or the
        /// indices leave the array. Example: 5 values, q = 0.9 gives position 3.6, so 0.4·s[3] +
        /// 0.6·s[4]. Empty input returns NaN.
        /// </summary>
        public static double Quantile(double[] values, double q)
        {
            if (values.Length == 0) return double.NaN;
            var sorted = (double[])values.Clone();
            Array.Sort(sorted);
            double position = q * (sorted.Length - 1);
            int lower = (int)Math.Floor(position);
            int upper = (int)Math.Ceiling(position);
            if (lower == upper) return sorted[lower];
            double t = position - lower;
            return sorted[lower] * (1.0 - t) + sorted[upper] * t;
        }

        /// <summary>
        /// The summed element products equal trace(AᵀB), the trace of the relative rotation, which
        /// is 1 + 2cosθ. Clamping absorbs rounding before Acos; identical rotations give 3, cosine
        /// 1 and angle 0.
        /// </summary>
        public static double RotationDifferenceRadians(Transform first, Transform second)
        {
            double dot = 0.0;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    dot += first[i, j] * second[i, j];
            double cosine = Math.Max(-1.0, Math.Min(1.0, 0.5 * (dot - 1.0)));
            return Math.Acos(cosine);
        }

        /// <summary>
        /// Weiszfeld iteration from the centroid: each step is the inverse-distance-weighted mean
        /// of the points. Distances are floored at Epsilon so an estimate sitting on a point does
        /// not divide by zero. Stops once a step moves no more than tolerance, or after
        /// maxIterations.
        /// </summary>
        public static Point3d GeometricMedian(Point3d[] points, int maxIterations = 32, double tolerance = 1e-9)
        {
            var estimate = Centroid(points);
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                double denominator = 0.0;
                var numerator = new Vector3d(0.0, 0.0, 0.0);
                foreach (var point in points)
                {
                    double distance = Math.Max(estimate.DistanceTo(point), Epsilon);
                    double w = 1.0 / distance;
                    numerator += w * new Vector3d(point);
                    denominator += w;
                }
                var next = new Point3d(numerator / denominator);
                if (next.DistanceTo(estimate) <= tolerance)
                    return next;
                estimate = next;
            }
            return estimate;
        }

        public static Point3d Centroid(Point3d[] points)
        {
            var sum = new Vector3d(0.0, 0.0, 0.0);
            foreach (var point in points)
                sum += new Vector3d(point);
            return new Point3d(sum / points.Length);
        }

        public static (Point3d center, Matrix<double> axes) PrincipalAxes(Point3d[] points)
        {
            var robustCenter = GeometricMedian(points);
            // Points farther than the 90th-percentile distance from the geometric median are
            // dropped, trimming roughly the outer tenth before PCA; with fewer than 3 survivors
            // all points are used.
            double[] radial = points.Select(p => p.DistanceTo(robustCenter)).ToArray();
            double radialLimit = Quantile(radial, 0.90);
            var support = points.Where((p, i) => radial[i] <= radialLimit).ToArray();
            if (support.Length < 3)
                support = points;

            var center = Centroid(support);
            Matrix<double> scatter = DenseMatrix.Create(3, 3, 0.0);
            foreach (var point in support)
            {
                var d = point - center;
                scatter[0, 0] += d.X * d.X; scatter[0, 1] += d.X * d.Y; scatter[0, 2] += d.X * d.Z;
                scatter[1, 0] += d.Y * d.X; scatter[1, 1] += d.Y * d.Y; scatter[1, 2] += d.Y * d.Z;
                scatter[2, 0] += d.Z * d.X; scatter[2, 1] += d.Z * d.Y; scatter[2, 2] += d.Z * d.Z;
            }
            // Sample covariance with divisor n−1, floored at 1 so a single point does not divide
            // by zero.
            scatter /= Math.Max(support.Length - 1, 1);

            // Symmetric decomposition gives real eigenvalues. Columns are reordered by descending
            // eigenvalue so column 0 is the direction of greatest spread.
            var evd = scatter.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
            var eigenvalues = evd.EigenValues.Select(c => c.Real).ToArray();
            int[] order = new[] { 0, 1, 2 }.OrderByDescending(i => eigenvalues[i]).ToArray();
            var axes = DenseMatrix.Create(3, 3, 0.0);
            for (int column = 0; column < 3; column++)
            {
                int source = order[column];
                for (int row = 0; row < 3; row++)
                    axes[row, column] = evd.EigenVectors[row, source];
            }
            // Negating the third axis when the determinant is negative keeps the frame
            // right-handed, so axes is a proper rotation.
            if (axes.Determinant() < 0)
                for (int i = 0; i < 3; i++)
                    axes[i, 2] *= -1.0;

            return (center, axes);
        }

        /// <summary>
        /// Recursively yields all n! orderings with the first element varying slowest: {0,1,2},
        /// {0,2,1}, {1,0,2}, and so on. A single item yields the same array instance.
        /// </summary>
        private static IEnumerable<int[]> Permutations(int[] items)
        {
            if (items.Length == 1)
            {
                yield return items;
                yield break;
            }
            for (int i = 0; i < items.Length; i++)
            {
                var rest = items.Where((_, idx) => idx != i).ToArray();
                foreach (var perm in Permutations(rest))
                    yield return new[] { items[i] }.Concat(perm).ToArray();
            }
        }

        /// <summary>
        /// Bits 0, 1 and 2 of mask pick the signs of x, y and z, giving all 8 triples.
        /// </summary>
        private static int[][] SignCombinations()
        {
            var combos = new List<int[]>();
            for (int mask = 0; mask < 8; mask++)
            {
                combos.Add(new[]
                {
                    (mask & 1) != 0 ? -1 : 1,
                    (mask & 2) != 0 ? -1 : 1,
                    (mask & 4) != 0 ? -1 : 1
                });
            }
            return combos.ToArray();
        }

        /// <summary>
        /// 6 permutations times 8 sign patterns give 48 matrices with determinant ±1; keeping only
        /// +1 leaves the 24 axis-aligned proper rotations. Enumeration is lazy.
        /// </summary>
        public static IEnumerable<Matrix<double>> SignedPermutationRotations()
        {
            foreach (var perm in Permutations(new[] { 0, 1, 2 }).ToArray())
            {
                foreach (var signs in SignCombinations())
                {
                    var permMatrix = DenseMatrix.Create(3, 3, 0.0);
                    for (int row = 0; row < 3; row++)
                        permMatrix[row, perm[row]] = 1.0;
                    var signMatrix = DenseMatrix.CreateDiagonal(3, 3, i => signs[i]);
                    var candidate = permMatrix * signMatrix;
                    if (candidate.Determinant() > 0.5)
                        yield return candidate;
                }
            }
        }

        /// <summary>
        /// Drops NaN and infinite values, then takes the RMS of the smallest ceil(n·keepFraction)
        /// values, never fewer than 3 unless fewer exist. Example: 10 values with 0.8 keep 8.
        /// Returns +∞ when nothing finite remains.
        /// </summary>
        public static double TrimmedRms(double[] distances, double keepFraction)
        {
            var values = distances.Where(d => !double.IsNaN(d) && !double.IsInfinity(d)).ToArray();
            if (values.Length == 0) return double.PositiveInfinity;
            int keep = Math.Min(values.Length, Math.Max(3, (int)Math.Ceiling(values.Length * keepFraction)));
            var sorted = (double[])values.Clone();
            Array.Sort(sorted);
            double sum = 0.0;
            for (int i = 0; i < keep; i++)
                sum += sorted[i] * sorted[i];
            return Math.Sqrt(sum / keep);
        }

        /// <summary>
        /// Diagonal length of the axis-aligned bounding box, a scale for the point set.
        /// </summary>
        public static double BBoxDiagonal(Point3d[] points)
        {
            var bbox = new BoundingBox(points);
            return bbox.Diagonal.Length;
        }

        /// <summary>
        /// Root-mean-square distance of the points from their centroid.
        /// </summary>
        public static double RmsRadius(Point3d[] points)
        {
            var center = Centroid(points);
            double sum = 0.0;
            foreach (var p in points)
                sum += center.DistanceToSquared(p);
            return Math.Sqrt(sum / points.Length);
        }
    }
}
