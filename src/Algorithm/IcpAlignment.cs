/*
 * Refines a rigid transform that carries source scan points onto a target surface by iterative
 * closest point, then measures the resulting fit. Each stage draws one random subset of source
 * points and normals. On every iteration it moves that subset by the accumulated matrix, pairs
 * each point with its nearest target point through BuildCorrespondences, and solves a small rigid
 * step. The step is left-multiplied onto the matrix. RunPointToPointStage solves the step from
 * weighted point pairs; RunPointToPlaneStage solves it from a linearized, clamped system in
 * SolvePointToPlaneDelta. Both throw when fewer than MinCorrespondences pairs survive, and
 * FinalSurfaceMetrics scores a matrix on a fresh sample.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    /// <summary>
    /// Matrix is the accumulated transform, including the initial matrix. Rms and Correspondences
    /// describe the last iteration that ran, and Iterations is the iteration at which the loop
    /// stopped.
    /// </summary>
    public sealed class StageResult
    {
        public Transform Matrix;
        public double Rms;
        public int Correspondences;
        public int Iterations;
    }

    public static class IcpAlignment
    {
        /// <summary>
        /// This lower bound decides whether BuildCorrespondences may apply its normal filter. It is
        /// also the pair count below which a stage throws.
        /// </summary>
        public const int MinCorrespondences = 20;

        /// <summary>
        /// These are parallel arrays: entry i of each array belongs to the same pair. Count is read
        /// from SourcePoints alone.
        /// </summary>
        private sealed class Correspondences
        {
            public Point3d[] SourcePoints;
            public Point3d[] TargetPoints;
            public Vector3d[] TargetNormals;
            public double[] NormalDots;
            public int Count { get { return SourcePoints.Length; } }
        }

        /// <summary>
        /// Every transformed point is paired with its nearest target point; pairs then survive on
        /// distance and, when enough remain, on normal agreement. The distance cutoff is the
        /// keepFraction quantile of all nearest distances, lowered to maxDistance when that is
        /// positive. With keepFraction 0.86, roughly the farthest 14 percent are dropped unless the
        /// cap removes more. Distances equal to the cutoff are kept.
        /// </summary>
        private static Correspondences BuildCorrespondences(
            Point3d[] transformedPoints,
            Vector3d[] transformedNormals,
            TargetSurface targetSurface,
            double keepFraction,
            double maxDistance,
            double minAbsNormalDot)
        {
            int n = transformedPoints.Length;
            Point3d[] nearest = new Point3d[n];
            Vector3d[] nearestNormals = new Vector3d[n];
            double[] distances = new double[n];

            for (int i = 0; i < n; i++)
            {
                targetSurface.Nearest(transformedPoints[i], out nearest[i], out nearestNormals[i], out distances[i]);
            }

            double distanceQuantile = LinearAlgebraUtils.Quantile(distances, keepFraction);
            if (maxDistance > 0.0) distanceQuantile = Math.Min(distanceQuantile, maxDistance);

            double[] dots = new double[n];
            // Taking the absolute dot product lets a normal pointing the opposite way count the
            // same as an aligned one.
            for (int i = 0; i < n; i++) dots[i] = Math.Abs(transformedNormals[i] * nearestNormals[i]);

            int countStrict = 0;
            for (int i = 0; i < n; i++)
            {
                if (distances[i] <= distanceQuantile && dots[i] >= minAbsNormalDot) countStrict++;
            }
            // The normal test is enforced only if at least MinCorrespondences pairs pass both
            // tests together. Otherwise the distance test alone decides, so the normal threshold
            // cannot by itself empty the selection.
            bool useNormalFilter = countStrict >= MinCorrespondences;

            // The first pass counts and the second fills, which sizes the output arrays exactly.
            // The two inclusion conditions must stay identical or the fill would not match the
            // count.
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                bool inc = distances[i] <= distanceQuantile && (!useNormalFilter || dots[i] >= minAbsNormalDot);
                if (inc) count++;
            }

            Point3d[] sourceSel = new Point3d[count];
            Point3d[] targetSel = new Point3d[count];
            Vector3d[] normalsSel = new Vector3d[count];
            double[] dotsSel = new double[count];
            int index = 0;
            for (int i = 0; i < n; i++)
            {
                bool inc = distances[i] <= distanceQuantile && (!useNormalFilter || dots[i] >= minAbsNormalDot);
                if (!inc) continue;
                sourceSel[index] = transformedPoints[i];
                targetSel[index] = nearest[i];
                normalsSel[index] = nearestNormals[i];
                dotsSel[index] = dots[i];
                index++;
            }

            return new Correspondences
            {
                SourcePoints = sourceSel,
                TargetPoints = targetSel,
                TargetNormals = normalsSel,
                NormalDots = dotsSel
            };
        }

        /// <summary>
        /// The sample is drawn once, so every iteration refits the same source subset while its
        /// nearest targets change as the matrix moves.
        /// </summary>
        public static StageResult RunPointToPointStage(
            Point3d[] sourcePointsInitial,
            Vector3d[] sourceNormalsInitial,
            TargetSurface targetSurface,
            Transform initialMatrix,
            int sampleLimit,
            int iterations,
            double keepFraction,
            double maxDistance,
            double minAbsNormalDot,
            double toleranceDistance,
            Random rng,
            int stageNumber,
            Action<double, string> progress,
            double progressStart,
            double progressEnd)
        {
            int[] sampleIndices = SamplingUtils.SampleIndices(sourcePointsInitial.Length, sampleLimit, rng);
            Point3d[] sourceSample = SamplingUtils.Take(sourcePointsInitial, sampleIndices);
            Vector3d[] normalSample = SamplingUtils.Take(sourceNormalsInitial, sampleIndices);

            Transform total = initialMatrix;
            double previousRms = double.PositiveInfinity;
            int count = 0;
            double currentRms = double.PositiveInfinity;
            int doneIterations = iterations;

            for (int iter = 1; iter <= iterations; iter++)
            {
                // Progress starts at progressStart and reaches (iterations-1)/iterations of the
                // span on the last pass. With 18 iterations, the last report sits 17/18 of the way
                // to progressEnd.
                if (progress != null) progress(progressStart + (progressEnd - progressStart) * ((double)(iter - 1) / Math.Max(iterations, 1)), string.Format("ICP punto-punto {0}: {1}/{2}", stageNumber, iter, iterations));

                Point3d[] transformedSource = LinearAlgebraUtils.TransformPoints(sourceSample, total);
                Vector3d[] transformedNormals = LinearAlgebraUtils.TransformNormalsRigid(normalSample, total);
                Correspondences corr = BuildCorrespondences(transformedSource, transformedNormals, targetSurface, keepFraction, maxDistance, minAbsNormalDot);
                // The check runs on every iteration, so a stage can still throw after earlier
                // iterations succeeded.
                if (corr.Count < MinCorrespondences) throw new InvalidOperationException(string.Format("ICP punto-punto fase {0}: solo {1} corrispondenze valide. Avvicina manualmente le mesh.", stageNumber, corr.Count));

                double[] residuals = new double[corr.Count];
                for (int i = 0; i < corr.Count; i++) residuals[i] = corr.TargetPoints[i].DistanceTo(corr.SourcePoints[i]);
                // Weights come from each pair's Euclidean distance before the step is applied.
                double[] weights = LinearAlgebraUtils.RobustWeights(residuals);

                Transform delta = LinearAlgebraUtils.BestFitRigid(corr.SourcePoints, corr.TargetPoints, weights);
                // Left-multiplying applies the new step after everything already accumulated,
                // which matches how transformedSource was produced from total.
                total = delta * total;

                // The RMS is measured after the step against the same matched target points, not
                // freshly queried nearest points. It therefore describes how well the pairs just
                // solved now fit.
                double sumSq = 0.0;
                Matrix<double> deltaRotation = LinearAlgebraUtils.RotationPart(delta);
                Vector3d deltaTranslation = LinearAlgebraUtils.TranslationPart(delta);
                for (int i = 0; i < corr.Count; i++)
                {
                    Point3d moved = new Point3d(LinearAlgebraUtils.ApplyRotation(deltaRotation, new Vector3d(corr.SourcePoints[i])) + deltaTranslation);
                    double dx = moved.X - corr.TargetPoints[i].X;
                    double dy = moved.Y - corr.TargetPoints[i].Y;
                    double dz = moved.Z - corr.TargetPoints[i].Z;
                    sumSq += dx * dx + dy * dy + dz * dz;
                }
                currentRms = Math.Sqrt(sumSq / corr.Count);
                count = corr.Count;

                double improvement = previousRms - currentRms;
                // The loop stops when the error is within tolerance, or when it fell by no more
                // than tolerance. A rise in error means negative improvement, so iteration
                // continues. The first iteration skips the improvement test because previousRms is
                // still infinite.
                if (currentRms <= toleranceDistance) { doneIterations = iter; break; }
                if (!double.IsInfinity(previousRms) && improvement >= 0.0 && improvement <= toleranceDistance) { doneIterations = iter; break; }
                previousRms = currentRms;
                doneIterations = iter;
            }

            // If iterations is zero or less the loop never runs. The result then carries
            // initialMatrix, infinite Rms and zero correspondences.
            return new StageResult { Matrix = total, Rms = currentRms, Correspondences = count, Iterations = doneIterations };
        }

        /// <summary>
        /// Linearizes a small rotation vector w, taken about the source centroid, together with a
        /// translation t. The predicted residual is n·(w × r + t), where r is the point minus the
        /// centroid, and n·(w × r) equals (r × n)·w. Each row of A is therefore [r × n, n], and b
        /// holds the signed distance n·(q − p) to the target's tangent plane. Both are scaled by
        /// the square root of the robust weight, so the normal equations minimize the weighted
        /// squared residuals.
        /// </summary>
        private static (Transform, double, double) SolvePointToPlaneDelta(
            Point3d[] sourcePoints,
            Point3d[] targetPoints,
            Vector3d[] targetNormals,
            double maxRotationRadians,
            double maxTranslation)
        {
            int n = sourcePoints.Length;
            Point3d sourceCentroid = LinearAlgebraUtils.Centroid(sourcePoints);
            double[] residuals = new double[n];
            for (int i = 0; i < n; i++) residuals[i] = targetNormals[i] * (targetPoints[i] - sourcePoints[i]);
            double[] weights = LinearAlgebraUtils.RobustWeights(residuals);
            DenseMatrix A = DenseMatrix.Create(n, 6, 0.0);
            DenseVector b = DenseVector.Create(n, 0.0);

            for (int i = 0; i < n; i++)
            {
                Vector3d rVec = sourcePoints[i] - sourceCentroid;
                Vector3d cross = Vector3d.CrossProduct(rVec, targetNormals[i]);
                double sqrt = Math.Sqrt(weights[i]);
                A[i, 0] = cross.X * sqrt;
                A[i, 1] = cross.Y * sqrt;
                A[i, 2] = cross.Z * sqrt;
                A[i, 3] = targetNormals[i].X * sqrt;
                A[i, 4] = targetNormals[i].Y * sqrt;
                A[i, 5] = targetNormals[i].Z * sqrt;
                b[i] = residuals[i] * sqrt;
            }

            Matrix<double> ata = A.TransposeThisAndMultiply(A);
            Vector<double> atb = A.TransposeThisAndMultiply(b);
            // The ridge term is 1e-8 times the mean diagonal, and never less than 1e-8. It keeps
            // the 6x6 system solvable when the pairs leave some direction unconstrained, such as
            // sliding along a single flat patch.
            double maxDiag = Math.Max(Trace(ata) / 6.0, 1.0);
            for (int i = 0; i < 6; i++) ata[i, i] += 1e-8 * maxDiag;

            Vector<double> x;
            // If the direct solve throws, an SVD solve of the same system is used instead.
            try { x = ata.Solve(atb); } catch { x = ata.Svd(true).Solve(atb); }
            Vector3d rotVec = new Vector3d(x[0], x[1], x[2]);
            Vector3d tVec = new Vector3d(x[3], x[4], x[5]);

            // A step longer than its limit is scaled down along its own direction, and a limit of
            // zero or less disables that clamp. For example, a rotation vector of length 0.2 with
            // maxRotationRadians 0.05 is scaled by 0.25. The returned angle and length are the
            // clamped values.
            double angle = rotVec.Length;
            if (angle > maxRotationRadians && maxRotationRadians > 0.0) { rotVec *= maxRotationRadians / angle; angle = maxRotationRadians; }
            double transL = tVec.Length;
            if (transL > maxTranslation && maxTranslation > 0.0) { tVec *= maxTranslation / transL; transL = maxTranslation; }

            Transform rotation = LinearAlgebraUtils.RotationFromAxisAngle(rotVec);
            // The centroid is passed because the rotation unknowns were solved with r measured
            // from it.
            Transform delta = LinearAlgebraUtils.RigidDeltaAboutCenter(rotation, tVec, sourceCentroid);
            return (delta, angle, transL);
        }

        /// <summary>
        /// Sums the diagonal. For A transposed times A, this equals the sum of squares of every
        /// entry of A.
        /// </summary>
        private static double Trace(Matrix<double> m)
        {
            double s = 0.0;
            for (int i = 0; i < m.RowCount; i++) s += m[i, i];
            return s;
        }

        /// <summary>
        /// This stage has the same loop shape as RunPointToPointStage. The difference is that each
        /// step comes from SolvePointToPlaneDelta with per-step rotation and translation limits,
        /// and stopping also considers the size of the step.
        /// </summary>
        public static StageResult RunPointToPlaneStage(
            Point3d[] sourcePointsInitial,
            Vector3d[] sourceNormalsInitial,
            TargetSurface targetSurface,
            Transform initialMatrix,
            int sampleLimit,
            int iterations,
            double keepFraction,
            double maxDistance,
            double minAbsNormalDot,
            double maxRotationRadians,
            double maxTranslation,
            double rmsTolerance,
            double translationTolerance,
            Random rng,
            int stageNumber,
            Action<double, string> progress,
            double progressStart,
            double progressEnd)
        {
            int[] sampleIndices = SamplingUtils.SampleIndices(sourcePointsInitial.Length, sampleLimit, rng);
            Point3d[] sourceSample = SamplingUtils.Take(sourcePointsInitial, sampleIndices);
            Vector3d[] normalSample = SamplingUtils.Take(sourceNormalsInitial, sampleIndices);

            Transform total = initialMatrix;
            double previousRms = double.PositiveInfinity;
            int count = 0;
            double currentRms = double.PositiveInfinity;
            int doneIterations = iterations;

            for (int iter = 1; iter <= iterations; iter++)
            {
                if (progress != null) progress(progressStart + (progressEnd - progressStart) * ((double)(iter - 1) / Math.Max(iterations, 1)), string.Format("ICP punto-piano {0}: {1}/{2}", stageNumber, iter, iterations));

                Point3d[] transformedSource = LinearAlgebraUtils.TransformPoints(sourceSample, total);
                Vector3d[] transformedNormals = LinearAlgebraUtils.TransformNormalsRigid(normalSample, total);
                Correspondences corr = BuildCorrespondences(transformedSource, transformedNormals, targetSurface, keepFraction, maxDistance, minAbsNormalDot);
                if (corr.Count < MinCorrespondences) throw new InvalidOperationException(string.Format("ICP punto-piano fase {0}: solo {1} corrispondenze valide. Avvicina manualmente le mesh.", stageNumber, corr.Count));

                var (delta, angle, trans) = SolvePointToPlaneDelta(corr.SourcePoints, corr.TargetPoints, corr.TargetNormals, maxRotationRadians, maxTranslation);
                total = delta * total;

                // The RMS here is the Euclidean distance between moved source points and their
                // matched target points, not the point-to-plane residual the step minimized.
                double sumSq = 0.0;
                for (int i = 0; i < corr.Count; i++)
                {
                    Point3d moved = delta * corr.SourcePoints[i];
                    double dx = moved.X - corr.TargetPoints[i].X;
                    double dy = moved.Y - corr.TargetPoints[i].Y;
                    double dz = moved.Z - corr.TargetPoints[i].Z;
                    sumSq += dx * dx + dy * dy + dz * dz;
                }
                currentRms = Math.Sqrt(sumSq / corr.Count);
                count = corr.Count;

                double improvement = previousRms - currentRms;
                // The step counts as small only if its rotation angle is at most 1e-7 and its
                // translation is within translationTolerance. A clamped step reports its limit as
                // the angle, so it does not count as small unless that limit is itself tiny.
                bool smallStep = angle <= 1e-7 && trans <= translationTolerance;
                bool smallError = currentRms <= rmsTolerance || (!double.IsInfinity(previousRms) && improvement >= 0.0 && improvement <= rmsTolerance);
                if (smallStep || smallError) { doneIterations = iter; break; }

                previousRms = currentRms;
                doneIterations = iter;
            }

            return new StageResult { Matrix = total, Rms = currentRms, Correspondences = count, Iterations = doneIterations };
        }

        /// <summary>
        /// Samples up to sampleCount source points, moves them by totalMatrix and measures each
        /// one's distance to the target surface. The RMS uses only distances at or below the 0.995
        /// quantile, so with 30000 samples about the farthest 150 are left out. The median, the
        /// 95th percentile and the returned count use every distance.
        /// </summary>
        public static (double rms, double median, double p95, int count) FinalSurfaceMetrics(
            Point3d[] sourcePointsInitial,
            Transform totalMatrix,
            TargetSurface targetSurface,
            int sampleCount,
            Random rng)
        {
            int[] indices = SamplingUtils.SampleIndices(sourcePointsInitial.Length, sampleCount, rng);
            Point3d[] sample = SamplingUtils.Take(sourcePointsInitial, indices);
            Point3d[] transformed = LinearAlgebraUtils.TransformPoints(sample, totalMatrix);
            double[] distances = new double[transformed.Length];

            for (int i = 0; i < transformed.Length; i++)
            {
                targetSurface.Nearest(transformed[i], out _, out _, out distances[i]);
            }
            // An empty sample returns infinite metrics and a count of zero before any quantile or
            // division is attempted.
            if (distances.Length == 0) return (double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, 0);

            double cutoff = LinearAlgebraUtils.Quantile(distances, 0.995);
            List<double> robust = new List<double>(distances.Length);
            foreach (double d in distances) if (d <= cutoff) robust.Add(d);
            double[] robustArr = robust.ToArray();
            double sumSq = 0.0;
            foreach (double d in robustArr) sumSq += d * d;
            double rms = Math.Sqrt(sumSq / robustArr.Length);
            double median = LinearAlgebraUtils.Median(distances);
            double p95 = LinearAlgebraUtils.Quantile(distances, 0.95);
            return (rms, median, p95, distances.Length);
        }
    }
}
