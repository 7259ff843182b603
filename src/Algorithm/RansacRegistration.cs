/*
 * Finds a coarse rigid pose that places source points onto a target surface without needing an
 * initial guess. GlobalFeatureRegistration matches local shape descriptors, keeps the match pairs
 * whose mutual distances agree, and samples triangles of matches RANSAC-style. Each rigid fit from
 * a triangle is scored against a sparse target surface and kept in a short, de-duplicated, ranked
 * candidate list. That list is seeded with identity, a centroid shift and optionally a
 * principal-axes pose from PcaPrealign. Each listed candidate is then refined by
 * CoarseSurfaceRefine, rescored on the dense surface, and the best is returned with diagnostics;
 * all sampling draws from the one Random passed in, so call order fixes which subsets are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    public static class RansacRegistration
    {
        /// <summary>
        /// Ranks a RANSAC candidate lexicographically: surface inliers first, then pair inliers,
        /// then lower trimmed RMS (stored negated so larger is better), then mean normal agreement.
        /// </summary>
        private readonly struct RansacScore : IComparable<RansacScore>
        {
            public readonly int CloudCount;
            public readonly int MatchSupport;
            public readonly double NegRms;
            public readonly double NormalDot;

            public RansacScore(int cloudCount, int matchSupport, double negRms, double normalDot)
            {
                CloudCount = cloudCount;
                MatchSupport = matchSupport;
                NegRms = negRms;
                NormalDot = normalDot;
            }

            /// <summary>
            /// Greater means better; candidate lists are sorted descending with this, so the best
            /// pose sits at index 0.
            /// </summary>
            public int CompareTo(RansacScore other)
            {
                int value = CloudCount.CompareTo(other.CloudCount);
                if (value != 0) return value;
                value = MatchSupport.CompareTo(other.MatchSupport);
                if (value != 0) return value;
                value = NegRms.CompareTo(other.NegRms);
                if (value != 0) return value;
                return NormalDot.CompareTo(other.NormalDot);
            }
        }

        /// <summary>
        /// Same ordering as RansacScore without the pair-inlier term, used to choose among refined
        /// candidates.
        /// </summary>
        private readonly struct SurfaceScore : IComparable<SurfaceScore>
        {
            public readonly int Count;
            public readonly double NegRms;
            public readonly double NormalDot;

            public SurfaceScore(int count, double negRms, double normalDot)
            {
                Count = count;
                NegRms = negRms;
                NormalDot = normalDot;
            }

            public int CompareTo(SurfaceScore other)
            {
                int value = Count.CompareTo(other.Count);
                if (value != 0) return value;
                value = NegRms.CompareTo(other.NegRms);
                if (value != 0) return value;
                return NormalDot.CompareTo(other.NormalDot);
            }
        }

        /// <summary>
        /// Measures how well a pose puts sample points on the target. A point is an inlier when its
        /// nearest-surface distance is within inlierDistance and its normal agrees by at least
        /// minNormalDot. Returns the inlier count, the RMS of the closest keepQuantile share of
        /// inlier distances, and the mean normal agreement over inliers.
        /// </summary>
        private static (int Count, double TrimmedRms, double NormalDot) CandidateScore(
            Transform matrix,
            Point3d[] sourcePoints,
            Vector3d[] sourceNormals,
            TargetSurface targetSurface,
            double inlierDistance,
            double minNormalDot,
            double keepQuantile)
        {
            var transformedPoints = LinearAlgebraUtils.TransformPoints(sourcePoints, matrix);
            var transformedNormals = LinearAlgebraUtils.TransformNormalsRigid(sourceNormals, matrix);
            var distances = new List<double>(transformedPoints.Length);
            double normalScore = 0.0;

            for (int i = 0; i < transformedPoints.Length; i++)
            {
                targetSurface.Nearest(transformedPoints[i], out _, out var normal, out var distance);
                // The absolute dot product treats opposite normals as aligned, so inconsistent
                // normal orientation between scans does not reject a point.
                double localDot = Math.Abs(transformedNormals[i] * normal);
                if (distance <= inlierDistance && localDot >= minNormalDot)
                {
                    distances.Add(distance);
                    normalScore += localDot;
                }
            }

            int count = distances.Count;
            // With fewer than three inliers the RMS is infinite and the normal score zero, so such
            // a pose ranks below any pose with a finite RMS at the same count.
            if (count < 3)
                return (count, double.PositiveInfinity, 0.0);

            double[] sortedDistances = distances.ToArray();
            Array.Sort(sortedDistances);
            // Trims the worst inliers but keeps at least three; e.g. 40 inliers with keepQuantile
            // 0.90 keep ceil(36) = 36, while 3 inliers keep all 3.
            int keep = Math.Max(3, (int)Math.Ceiling(sortedDistances.Length * keepQuantile));
            keep = Math.Min(keep, sortedDistances.Length);
            double sumSquared = 0.0;
            for (int i = 0; i < keep; i++)
                sumSquared += sortedDistances[i] * sortedDistances[i];
            double trimmedRms = Math.Sqrt(sumSquared / keep);
            return (count, trimmedRms, normalScore / count);
        }

        /// <summary>
        /// Inserts a pose into the ranked list unless it nearly duplicates one already there, then
        /// re-sorts best-first and cuts the list to topCandidates entries.
        /// </summary>
        private static void AppendDistinctCandidate(
            List<(RansacScore Score, Transform Matrix)> candidates,
            RansacScore score,
            Transform matrix,
            double targetDiagonal,
            int topCandidates)
        {
            // Two poses count as the same when their translations differ by at most 1.2% of the
            // target diagonal (6 units on a diagonal of 500) and their rotations differ by at most
            // the angle below.
            double translationTolerance = 0.012 * targetDiagonal;
            double rotationTolerance = 0.06981317007977318; // 4 degrees in radians
            foreach (var candidate in candidates)
            {
                Transform existing = candidate.Matrix;
                double translationDifference = (LinearAlgebraUtils.TranslationPart(matrix) - LinearAlgebraUtils.TranslationPart(existing)).Length;
                double rotationDifference = LinearAlgebraUtils.RotationDifferenceRadians(matrix, existing);
                // The first near-duplicate found makes the new pose be dropped even when its score
                // is higher, so an already listed pose keeps its slot.
                if (translationDifference <= translationTolerance && rotationDifference <= rotationTolerance)
                    return;
            }

            candidates.Add((score, matrix));
            // Re-sorting after each insert keeps the best score first, which the truncation relies
            // on to discard only the weakest entries.
            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (candidates.Count > topCandidates)
                candidates.RemoveRange(topCandidates, candidates.Count - topCandidates);
        }

        /// <summary>
        /// Refines a pose by repeated closest-point fits. Each pass finds the nearest surface point
        /// for every transformed sample, keeps a trimmed subset, fits a robustly weighted rigid
        /// step from the moved points to their hits, and composes that step onto the pose. Stops
        /// after refineIterations passes, when fewer than 20 points are available or selected, or
        /// when the step becomes negligible.
        /// </summary>
        private static Transform CoarseSurfaceRefine(
            Transform initialMatrix,
            Point3d[] sourcePoints,
            Vector3d[] sourceNormals,
            TargetSurface targetSurface,
            double targetDiagonal,
            int refineIterations)
        {
            Transform matrix = initialMatrix;
            for (int iteration = 0; iteration < refineIterations; iteration++)
            {
                var transformedPoints = LinearAlgebraUtils.TransformPoints(sourcePoints, matrix);
                var transformedNormals = LinearAlgebraUtils.TransformNormalsRigid(sourceNormals, matrix);
                var hits = new Point3d[transformedPoints.Length];
                var hitNormals = new Vector3d[transformedPoints.Length];
                var distances = new double[transformedPoints.Length];

                for (int i = 0; i < transformedPoints.Length; i++)
                    targetSurface.Nearest(transformedPoints[i], out hits[i], out hitNormals[i], out distances[i]);

                // With fewer than 20 sample points, the pose is returned as it stands after the
                // passes already made.
                if (distances.Length < 20)
                    break;

                // The kept fraction widens by 3% per pass from 0.58 and is capped at 0.86 (pass 10
                // would give 0.88). The distance ceiling shrinks from 12% of the diagonal by 0.7%
                // per pass, floored at 4.5%: at pass 11, 4.3% is lifted to 4.5%.
                double quantile = 0.58 + 0.03 * iteration;
                double trim = LinearAlgebraUtils.Quantile(distances, Math.Min(quantile, 0.86));
                double maxDistance = targetDiagonal * (0.12 - 0.007 * iteration);
                trim = Math.Min(trim, Math.Max(maxDistance, targetDiagonal * 0.045));

                var selected = new List<int>(distances.Length);
                for (int i = 0; i < distances.Length; i++)
                {
                    double localDot = Math.Abs(transformedNormals[i] * hitNormals[i]);
                    // Requiring a normal agreement of at least 0.05 discards points whose nearest
                    // hit lies on a surface nearly perpendicular to them.
                    if (distances[i] <= trim && localDot >= 0.05)
                        selected.Add(i);
                }

                // If the normal test leaves too few points, selection falls back to distance alone
                // so the pass can still run.
                if (selected.Count < 20)
                {
                    selected.Clear();
                    for (int i = 0; i < distances.Length; i++)
                        if (distances[i] <= trim) selected.Add(i);
                }

                if (selected.Count < 20)
                    break;

                var moving = selected.Select(i => transformedPoints[i]).ToArray();
                var fixedPoints = selected.Select(i => hits[i]).ToArray();
                var residuals = new double[moving.Length];
                for (int i = 0; i < moving.Length; i++)
                    residuals[i] = fixedPoints[i].DistanceTo(moving[i]);
                // Weights derived from residual sizes are passed to the fit, so not every pair
                // pulls equally; the exact weighting comes from RobustWeights.
                double[] robustWeights = LinearAlgebraUtils.RobustWeights(residuals);

                var delta = LinearAlgebraUtils.BestFitRigid(moving, fixedPoints, robustWeights);
                // delta is applied after the current pose, because it was fitted on points already
                // moved by matrix.
                matrix = delta * matrix;

                double translation = LinearAlgebraUtils.TranslationPart(delta).Length;
                double rotation = LinearAlgebraUtils.RotationDifferenceRadians(delta, Transform.Identity);
                // Converges when the step moves less than one millionth of the diagonal and
                // rotates less than 1e-6 radians.
                if (translation <= targetDiagonal * 1.0e-6 && rotation <= 1.0e-6)
                    break;
            }
            return matrix;
        }

        /// <summary>
        /// Coarse alignment from principal axes. The second value returned is the best symmetric
        /// trimmed RMS.
        /// </summary>
        public static (Transform Matrix, double TrimmedRms) PcaPrealign(
            Point3d[] sourcePoints,
            Point3d[] targetPoints,
            Random rng,
            int sourceSampleCount,
            int targetSampleCount)
        {
            // Samples at most the given number of points from each cloud; these draws advance rng,
            // which later callers share.
            int[] sourceIndex = SamplingUtils.SampleIndices(sourcePoints.Length, sourceSampleCount, rng);
            int[] targetIndex = SamplingUtils.SampleIndices(targetPoints.Length, targetSampleCount, rng);

            var source = SamplingUtils.Take(sourcePoints, sourceIndex);
            var target = SamplingUtils.Take(targetPoints, targetIndex);

            (Point3d sourceCentroid, MathNet.Numerics.LinearAlgebra.Matrix<double> sourceVectors) =
                LinearAlgebraUtils.PrincipalAxes(source);
            (Point3d targetCentroid, MathNet.Numerics.LinearAlgebra.Matrix<double> targetVectors) =
                LinearAlgebraUtils.PrincipalAxes(target);

            // The target tree is built once and reused for every candidate; the reverse tree must
            // be rebuilt per candidate because the moved source changes.
            var targetTree = new KdTree3d(target);
            // Starts with two poses that ignore shape axes: plain identity, and identity rotation
            // with a null translation meaning it is computed below to match centroids.
            var candidates = new List<(MathNet.Numerics.LinearAlgebra.Matrix<double> Rotation, Vector3d? Translation)>
            {
                (MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(3), Vector3d.Zero),
                (MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(3), null)
            };

            foreach (var signedPermutation in LinearAlgebraUtils.SignedPermutationRotations())
            {
                // Maps the source principal axes onto the target axes under each signed
                // permutation, covering the ambiguity in axis order and sign.
                var rotation = targetVectors * signedPermutation * sourceVectors.Transpose();
                candidates.Add((rotation, null));
            }

            Transform best = Transform.Identity;
            double bestScore = double.PositiveInfinity;

            foreach (var candidate in candidates)
            {
                var rotation = LinearAlgebraUtils.OrthonormalizeRotation(candidate.Rotation);
                Vector3d translation;
                if (candidate.Translation.HasValue)
                    translation = candidate.Translation.Value;
                else
                {
                    // The translation is chosen so the rotated source centroid lands on the target
                    // centroid.
                    var rotatedCentroid = LinearAlgebraUtils.ApplyRotation(rotation, new Vector3d(sourceCentroid));
                    translation = new Vector3d(targetCentroid) - rotatedCentroid;
                }

                var transform = LinearAlgebraUtils.MakeTransform(rotation, translation);
                var transformed = LinearAlgebraUtils.TransformPoints(source, transform);

                var distancesToTarget = new double[transformed.Length];
                for (int t = 0; t < transformed.Length; t++)
                {
                    targetTree.FindNearest(transformed[t], out _, out double dist);
                    distancesToTarget[t] = dist;
                }

                // Distances are measured in both directions, so a pose that covers only part of
                // either cloud is penalized.
                var sourceTree = new KdTree3d(transformed);
                var distancesToSource = new double[target.Length];
                for (int t = 0; t < target.Length; t++)
                {
                    sourceTree.FindNearest(target[t], out _, out double dist);
                    distancesToSource[t] = dist;
                }

                double rmsTarget = LinearAlgebraUtils.TrimmedRms(distancesToTarget, 0.7);
                double rmsSource = LinearAlgebraUtils.TrimmedRms(distancesToSource, 0.7);
                // The score is the quadratic mean of both trimmed RMS values, e.g. 3 and 4 give
                // sqrt(12.5) ≈ 3.54; the lowest wins, and ties keep the earlier candidate.
                double score = Math.Sqrt(0.5 * (rmsTarget * rmsTarget + rmsSource * rmsSource));

                if (score < bestScore)
                {
                    bestScore = score;
                    best = transform;
                }
            }

            return (best, bestScore);
        }

        public static (Transform Matrix, RegistrationDiagnostics Diagnostics) GlobalFeatureRegistration(
            Point3d[] sourcePoints,
            Vector3d[] sourceNormals,
            Point3d[] targetPoints,
            Vector3d[] targetNormals,
            TargetSurface denseTargetSurface,
            double targetDiagonal,
            Random rng,
            AlignmentSettings settings,
            Action<double, string> progress)
        {
            progress?.Invoke(4.0, "Campionamento delle superfici");

            progress?.Invoke(12.0, "Calcolo delle caratteristiche locali");
            // Descriptors and saliency are computed for both clouds with the same neighbor count.
            // They are then matched into parallel index arrays, where srcIdx[k] pairs with
            // tgtIdx[k].
            var (sourceDescriptors, sourceSaliency) = LocalShapeDescriptors.ComputeDescriptors(sourcePoints, sourceNormals, settings.FeatureNeighbors);

            var (targetDescriptors, targetSaliency) = LocalShapeDescriptors.ComputeDescriptors(targetPoints, targetNormals, settings.FeatureNeighbors);

            var (srcIdx, tgtIdx, matchQuality) = LocalShapeDescriptors.MatchLocalDescriptors(
                sourceDescriptors,
                targetDescriptors,
                sourceSaliency,
                targetSaliency,
                settings.FeatureMatchRatio,
                settings.FeatureMinMatches,
                settings.FeatureMaxMatches);

            progress?.Invoke(24.0, "Corrispondenze geometriche locali");

            var source = SamplingUtils.Take(sourcePoints, srcIdx);
            var target = SamplingUtils.Take(targetPoints, tgtIdx);
            var sourceN = SamplingUtils.Take(sourceNormals, srcIdx);
            var targetN = SamplingUtils.Take(targetNormals, tgtIdx);

            int matchCount = source.Length;
            // A rigid motion preserves distances, so correct match pairs show the same distance in
            // both clouds; these matrices grow with the square of the match count.
            double[,] sourceDistances = new double[matchCount, matchCount];
            double[,] targetDistances = new double[matchCount, matchCount];
            for (int i = 0; i < matchCount; i++)
            {
                for (int j = 0; j < matchCount; j++)
                {
                    sourceDistances[i, j] = source[i].DistanceTo(source[j]);
                    targetDistances[i, j] = target[i].DistanceTo(target[j]);
                }
            }

            double absoluteTolerance = settings.FeaturePairAbsoluteToleranceRelative * targetDiagonal;
            double minimumTriangleEdge = settings.FeatureMinTriangleEdgeRelative * targetDiagonal;
            var compatibility = new bool[matchCount, matchCount];
            for (int i = 0; i < matchCount; i++)
            {
                for (int j = 0; j < matchCount; j++)
                {
                    if (i == j)
                        continue;
                    // The tolerance adds an absolute part scaled by the diagonal to a part
                    // relative to the shorter distance; pairs closer than the minimum edge in
                    // either cloud are excluded.
                    double tolerance = absoluteTolerance + settings.FeaturePairRelativeTolerance * Math.Min(sourceDistances[i, j], targetDistances[i, j]);
                    compatibility[i, j] = Math.Abs(sourceDistances[i, j] - targetDistances[i, j]) <= tolerance
                                          && sourceDistances[i, j] >= minimumTriangleEdge
                                          && targetDistances[i, j] >= minimumTriangleEdge;
                }
            }

            // A random subset of the full source cloud scores every RANSAC candidate against a
            // sparse surface built from the target points.
            int[] sampleIndex = SamplingUtils.SampleIndices(sourcePoints.Length, settings.FeatureRansacScorePoints, rng);
            var scoreSource = SamplingUtils.Take(sourcePoints, sampleIndex);
            var scoreNormals = SamplingUtils.Take(sourceNormals, sampleIndex);
            var sparseTargetSurface = new TargetSurface(targetPoints, targetNormals);
            double inlierDistance = settings.FeatureInlierDistanceRelative * targetDiagonal;

            var candidates = new List<(RansacScore Score, Transform Matrix)>();

            Transform identity = Transform.Identity;
            Transform centroidTranslation = Transform.Translation(LinearAlgebraUtils.Centroid(targetPoints) - LinearAlgebraUtils.Centroid(sourcePoints));
            // Seeds the list with identity and a centroid-matching translation, plus the
            // principal-axes pose when the fallback is on, so the ranked list never starts empty.
            var initialGuesses = new List<Transform> { identity, centroidTranslation };

            if (settings.UsePcaFallback)
            {
                var pca = PcaPrealign(
                    sourcePoints,
                    targetPoints,
                    rng,
                    settings.PcaScoreSourcePoints,
                    settings.PcaScoreTargetPoints);
                initialGuesses.Add(pca.Matrix);
            }

            foreach (var initialGuess in initialGuesses)
            {
                var quality = CandidateScore(
                    initialGuess,
                    scoreSource,
                    scoreNormals,
                    sparseTargetSurface,
                    inlierDistance,
                    settings.FeatureMinNormalDot,
                    keepQuantile: 0.90);
                // Seeds get zero pair support since no triangle produced them, so a triangle pose
                // with equal surface inliers outranks them.
                AppendDistinctCandidate(
                    candidates,
                    new RansacScore(quality.Count, 0, -quality.TrimmedRms, quality.NormalDot),
                    initialGuess,
                    targetDiagonal,
                    settings.FeatureRansacTopCandidates);
            }

            int pairSupport = 0;
            // Triangles are drawn from the first supportCount matches. That pool starts at 24 or
            // FeatureMinMatches, whichever is larger, capped at the match count, and widens
            // linearly to all matches. E.g. 24, 200 matches and 1000 iterations give 112 at
            // iteration 499.
            int minimumSupport = Math.Min(Math.Max(24, settings.FeatureMinMatches), matchCount);
            for (int iteration = 0; iteration < settings.FeatureRansacIterations; iteration++)
            {
                double progressRatio = (iteration + 1.0) / settings.FeatureRansacIterations;
                int supportCount = Math.Min(
                    matchCount,
                    Math.Max(minimumSupport, (int)(minimumSupport + progressRatio * (matchCount - minimumSupport))));
                if (supportCount < 3)
                    continue;

                // The first vertex is random within the pool and the second must be compatible
                // with it. At least two compatible partners are required, leaving room for a third
                // vertex compatible with both, so all three edges keep their lengths between
                // clouds.
                int first = rng.Next(supportCount);
                int[] compatible = Enumerable.Range(0, supportCount).Where(j => compatibility[first, j]).ToArray();
                if (compatible.Length < 2)
                    continue;

                int second = compatible[rng.Next(compatible.Length)];
                int[] triangleCandidates = Enumerable.Range(0, supportCount)
                    .Where(j => compatibility[first, j] && compatibility[second, j] && j != first && j != second)
                    .ToArray();
                if (triangleCandidates.Length == 0)
                    continue;

                int third = triangleCandidates[rng.Next(triangleCandidates.Length)];
                var sourceTriangle = new[] { source[first], source[second], source[third] };
                var targetTriangle = new[] { target[first], target[second], target[third] };

                double sourceArea = Vector3d.CrossProduct(
                    sourceTriangle[1] - sourceTriangle[0],
                    sourceTriangle[2] - sourceTriangle[0]).Length;
                double targetArea = Vector3d.CrossProduct(
                    targetTriangle[1] - targetTriangle[0],
                    targetTriangle[2] - targetTriangle[0]).Length;
                // Rejects tiny or thin triangles: the cross-product length is twice the area and
                // is compared with (1.8% of the diagonal) squared, e.g. 3.24 for a diagonal of
                // 100.
                double minimumArea = Math.Pow(0.018 * targetDiagonal, 2.0);
                if (sourceArea <= minimumArea || targetArea <= minimumArea)
                    continue;

                Transform candidate;
                // Any exception from the three-point fit just skips this sample.
                try
                {
                    candidate = LinearAlgebraUtils.BestFitRigid(sourceTriangle, targetTriangle, null);
                }
                catch
                {
                    continue;
                }

                var transformed = LinearAlgebraUtils.TransformPoints(source, candidate);
                var transformedN = LinearAlgebraUtils.TransformNormalsRigid(sourceN, candidate);
                // Counts matches that the pose brings within inlierDistance of their partner with
                // a normal agreement of at least 0.10.
                int pairInliers = 0;
                for (int i = 0; i < matchCount; i++)
                {
                    double distance = transformed[i].DistanceTo(target[i]);
                    double normalDot = Math.Abs(transformedN[i] * targetN[i]);
                    if (distance <= inlierDistance && normalDot >= 0.10)
                        pairInliers++;
                }

                // A cheap filter before the costlier surface score: a pose needs at least 5 pair
                // inliers and a third of the best pair support so far, e.g. 20 once some pose
                // reached 60.
                if (pairInliers < Math.Max(5, pairSupport / 3))
                    continue;

                // Best pair support only grows, so the filter tightens over the run.
                pairSupport = Math.Max(pairSupport, pairInliers);
                var quality = CandidateScore(
                    candidate,
                    scoreSource,
                    scoreNormals,
                    sparseTargetSurface,
                    inlierDistance,
                    settings.FeatureMinNormalDot,
                    keepQuantile: 0.90);
                // Poses with fewer than six surface inliers are not listed.
                if (quality.Count < 6)
                    continue;

                AppendDistinctCandidate(
                    candidates,
                    new RansacScore(quality.Count, pairInliers, -quality.TrimmedRms, quality.NormalDot),
                    candidate,
                    targetDiagonal,
                    settings.FeatureRansacTopCandidates);

                // Reports progress every 250 iterations, mapped linearly onto the 24–60 range.
                if ((iteration + 1) % 250 == 0)
                {
                    progress?.Invoke(
                        24.0 + 36.0 * ((iteration + 1.0) / settings.FeatureRansacIterations),
                        $"RANSAC globale {iteration + 1}/{settings.FeatureRansacIterations}");
                }
            }

            if (candidates.Count == 0)
                throw new InvalidOperationException("RANSAC non ha prodotto alcuna posa rigida valida.");

            // Refinement and final scoring use a separate random subset and the dense target
            // surface instead of the sparse one.
            int[] refineIndex = SamplingUtils.SampleIndices(sourcePoints.Length, settings.FeatureSurfaceRefinePoints, rng);
            var refineSource = SamplingUtils.Take(sourcePoints, refineIndex);
            var refineNormals = SamplingUtils.Take(sourceNormals, refineIndex);

            Transform best = candidates[0].Matrix;
            // The starting score has count -1, so the first refined candidate always replaces it.
            var bestScore = new SurfaceScore(-1, double.NegativeInfinity, double.NegativeInfinity);
            for (int rank = 0; rank < candidates.Count; rank++)
            {
                progress?.Invoke(
                    60.0 + 10.0 * ((rank + 1.0) / Math.Max(candidates.Count, 1)),
                    $"Raffinamento candidato {rank + 1}/{candidates.Count}");

                var refined = CoarseSurfaceRefine(
                    candidates[rank].Matrix,
                    refineSource,
                    refineNormals,
                    denseTargetSurface,
                    targetDiagonal,
                    settings.FeatureSurfaceRefineIterations);

                // Scoring after refinement trims less (keepQuantile 0.95 against 0.90 earlier),
                // and the winner kept is the refined pose, not the RANSAC pose it came from.
                var quality = CandidateScore(
                    refined,
                    refineSource,
                    refineNormals,
                    denseTargetSurface,
                    inlierDistance,
                    settings.FeatureMinNormalDot,
                    keepQuantile: 0.95);
                var current = new SurfaceScore(quality.Count, -quality.TrimmedRms, quality.NormalDot);
                if (current.CompareTo(bestScore) > 0)
                {
                    bestScore = current;
                    best = refined;
                }
            }

            // Requires at least 12 surface inliers or 4% of the refine sample, whichever is
            // larger, e.g. 80 for 2000 points; otherwise no pose is returned.
            if (bestScore.Count < Math.Max(12, (int)(0.04 * refineSource.Length)))
                throw new InvalidOperationException("Nessuna posa globale e' abbastanza coerente con la superficie. Controlla che gli oggetti siano la stessa forma, abbiano la stessa scala e condividano una porzione sufficiente.");

            // GlobalRms negates the stored score back to a distance; mean match quality is 0 when
            // there are no matches.
            var diagnostics = new RegistrationDiagnostics
            {
                FeatureMatches = matchCount,
                GlobalInliers = bestScore.Count,
                GlobalRms = -bestScore.NegRms,
                GlobalNormalDot = bestScore.NormalDot,
                MeanMatchQuality = matchQuality.Length == 0 ? 0.0 : matchQuality.Average()
            };
            return (best, diagnostics);
        }
    }
}
