/*
 * Rigidly aligns a source geometry onto a target and reports the pose with its error statistics.
 * Both inputs become meshes and are sampled into points with normals. A coarse pose comes from
 * feature registration, or from principal axes when that is off or fails. The point-to-point
 * stages and then the point-to-plane stages each refine the matrix the previous one left. The
 * target's dense samples form one TargetSurface that every stage and both error measurements
 * query, and its bounding-box diagonal turns every relative distance or tolerance in the settings
 * into model units.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    public static class ScanAligner
    {
        /// <summary>
        /// Rigid alignment of source onto target: a global pose (feature RANSAC or PCA), then the
        /// point-to-point and point-to-plane ICP stages of the settings. Progress is reported in
        /// percent, from 4 to 70 for the global pose and up to 100 for the stages. Every random draw
        /// comes from one Random(settings.RandomSeed) in a fixed order, so a seed repeats the run.
        /// </summary>
        public static AlignmentResult AlignRigid(GeometryBase target, GeometryBase source, AlignmentSettings settings, Action<double, string> progress)
        {
            // Started before meshing and sampling, so ElapsedSeconds covers the whole run.
            var watch = Stopwatch.StartNew();
            // Every call below that takes rng consumes draws in the order written, so inserting or
            // reordering such a call changes all later results for the same seed.
            var rng = new Random(settings.RandomSeed);

            Mesh targetMesh = MeshSampling.EnsureMesh(target);
            Mesh sourceMesh = MeshSampling.EnsureMesh(source);

            var (targetPoints, targetNormals) = MeshSampling.SurfaceSamples(targetMesh, settings.DenseTargetSamples, rng);
            var denseTarget = new TargetSurface(targetPoints, targetNormals);
            // For a diagonal of 200, a MaxDistanceRelative of 0.05 becomes a cutoff of 10 units.
            double diagonal = LinearAlgebraUtils.BBoxDiagonal(targetPoints);

            // Area-weighted samples instead of vertices, so a source meshed into a few large faces
            // still has points all over its surface.
            int sourceCount = settings.PointToPointStages.Select(s => s.SampleLimit)
                .Concat(settings.PointToPlaneStages.Select(s => s.SampleLimit))
                .Concat(new[] { settings.FinalErrorSample }).Max();
            // One sample set serves every stage and both error measurements, sized to the largest
            // SampleLimit or FinalErrorSample: limits 2000 and 5000 with FinalErrorSample 8000
            // give 8000 points. The FinalErrorSample term also keeps Max from meeting an empty
            // sequence when no stages are configured.
            var (sourcePoints, sourceNormals) = MeshSampling.SurfaceSamples(sourceMesh, sourceCount, rng);

            // Measured under the identity transform, so it is the error of the source where it
            // lies before alignment.
            double rmsBefore = IcpAlignment.FinalSurfaceMetrics(sourcePoints, Transform.Identity, denseTarget, settings.FinalErrorSample, rng).rms;

            double sourceSize = LinearAlgebraUtils.RmsRadius(sourcePoints);
            double targetSize = LinearAlgebraUtils.RmsRadius(targetPoints);
            // Relative to the target's RMS radius, with Epsilon guarding a target whose points all
            // coincide: radii 11 and 10 give 0.1, shown as 10.0%. It only warns, and the alignment
            // goes on without scaling.
            double sizeDifference = Math.Abs(sourceSize - targetSize) / Math.Max(targetSize, LinearAlgebraUtils.Epsilon);
            if (sizeDifference > settings.ScaleWarningThreshold)
                progress?.Invoke(4.0, string.Format("Attenzione: le dimensioni differiscono del {0:F1}% (l'allineamento e' rigido, senza scala)", sizeDifference * 100.0));

            Transform matrix;
            if (settings.UseFeatureGlobalRegistration)
            {
                // Drawn before the try, so these draws are taken even if registration fails and
                // the principal-axes pose runs instead.
                var (featureSource, featureSourceNormals) = MeshSampling.SurfaceSamples(sourceMesh, settings.FeatureSurfaceSamples, rng);
                var (featureTarget, featureTargetNormals) = MeshSampling.SurfaceSamples(targetMesh, settings.FeatureSurfaceSamples, rng);
                try
                {
                    var (global, diagnostics) = RansacRegistration.GlobalFeatureRegistration(
                        featureSource, featureSourceNormals, featureTarget, featureTargetNormals,
                        denseTarget, diagonal, rng, settings, progress);
                    matrix = global;
                    progress?.Invoke(70.0, string.Format(
                        "Posa globale: {0} corrispondenze, {1} inlier, RMS {2:G4}, normali {3:F3}, qualita' {4:F3}",
                        diagnostics.FeatureMatches, diagnostics.GlobalInliers, diagnostics.GlobalRms,
                        diagnostics.GlobalNormalDot, diagnostics.MeanMatchQuality));
                }
                catch (Exception ex) when (settings.UsePcaFallback)
                {
                    // Reached only when UsePcaFallback is set; otherwise the exception leaves
                    // AlignRigid.
                    progress?.Invoke(60.0, "Registrazione per caratteristiche fallita (" + ex.Message + "): uso gli assi principali");
                    matrix = PcaPose(sourcePoints, targetPoints, rng, settings, progress);
                }
            }
            else
            {
                progress?.Invoke(4.0, "Prealineamento con gli assi principali");
                matrix = PcaPose(sourcePoints, targetPoints, rng, settings, progress);
            }

            int stageCount = settings.PointToPointStages.Length + settings.PointToPlaneStages.Length;
            // The last 30 percent is split evenly over all stages, point-to-point first: two plus
            // three stages give 6 each, 70–76, 76–82 and so on to 100. With no stages, Max avoids
            // a division by zero and both loops are skipped.
            double share = 30.0 / Math.Max(stageCount, 1);
            double start = 70.0;
            StageResult stage = null;
            int iterations = 0;

            for (int i = 0; i < settings.PointToPointStages.Length; i++, start += share)
            {
                var config = settings.PointToPointStages[i];
                stage = IcpAlignment.RunPointToPointStage(
                    sourcePoints, sourceNormals, denseTarget, matrix,
                    config.SampleLimit, config.Iterations, config.KeepFraction,
                    config.MaxDistanceRelative * diagonal, config.MinAbsNormalDot,
                    settings.RelativeRmsTolerance * diagonal, rng, i + 1, progress, start, start + share);
                matrix = stage.Matrix;
                iterations += stage.Iterations;
            }

            // start is not reset, so these stages continue the progress range where the
            // point-to-point ones stopped.
            for (int i = 0; i < settings.PointToPlaneStages.Length; i++, start += share)
            {
                var config = settings.PointToPlaneStages[i];
                // Each stage starts from the matrix the previous one returned. MaxRotationDegrees
                // is converted to radians: 2 degrees becomes about 0.0349.
                stage = IcpAlignment.RunPointToPlaneStage(
                    sourcePoints, sourceNormals, denseTarget, matrix,
                    config.SampleLimit, config.Iterations, config.KeepFraction,
                    config.MaxDistanceRelative * diagonal, config.MinAbsNormalDot,
                    config.MaxRotationDegrees * Math.PI / 180.0, config.MaxTranslationRelative * diagonal,
                    settings.RelativeRmsTolerance * diagonal, settings.RelativeTranslationTolerance * diagonal,
                    rng, i + 1, progress, start, start + share);
                matrix = stage.Matrix;
                iterations += stage.Iterations;
            }

            // Measured like rmsBefore but under the final matrix, so the two can be compared.
            var metrics = IcpAlignment.FinalSurfaceMetrics(sourcePoints, matrix, denseTarget, settings.FinalErrorSample, rng);
            progress?.Invoke(100.0, string.Format("Completato: RMS {0:G4}", metrics.rms));

            // Correspondences come from the last stage run and are 0 when no stage ran.
            return new AlignmentResult
            {
                Matrix = matrix,
                Rms = metrics.rms,
                Median = metrics.median,
                P95 = metrics.p95,
                Correspondences = stage?.Correspondences ?? 0,
                Iterations = iterations,
                ElapsedSeconds = watch.Elapsed.TotalSeconds,
                TargetDiagonal = diagonal,
                RmsBefore = rmsBefore
            };
        }

        private static Transform PcaPose(Point3d[] sourcePoints, Point3d[] targetPoints, Random rng, AlignmentSettings settings, Action<double, string> progress)
        {
            // Whichever path calls it, this pose is reported at 70 percent, where the ICP stages
            // begin.
            var pca = RansacRegistration.PcaPrealign(sourcePoints, targetPoints, rng, settings.PcaScoreSourcePoints, settings.PcaScoreTargetPoints);
            progress?.Invoke(70.0, string.Format("Posa dagli assi principali: RMS {0:G4}", pca.TrimmedRms));
            return pca.Matrix;
        }
    }
}
