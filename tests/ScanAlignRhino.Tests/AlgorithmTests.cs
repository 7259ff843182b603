/*
 * Checks the alignment code against cases whose answer is known in advance. The whole-pipeline
 * tests build a terrain with Shapes and move a copy of it by Shapes.Motion, so a correct alignment
 * must undo that motion. The other tests isolate parts of the pipeline: the rigid fit from exact
 * point pairs, the nearest-neighbour tree against a brute-force search, and one ICP stage. Each
 * random generator has a fixed seed, so every run sees the same data.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using ScanAlignRhino.Algorithm;
using Xunit;

namespace ScanAlignRhino.Tests
{
    public class AlgorithmTests
    {
        [Fact]
        public void AlignRigidBringsAMovedSurfaceBack()
        {
            var target = Shapes.Terrain();
            var source = Shapes.Moved(target, Shapes.Motion);
            var progress = new System.Collections.Generic.List<double>();
            var result = ScanAligner.AlignRigid(target, source, AlignmentSettings.Veloce, (value, message) => progress.Add(value));

            // The source is Motion applied to the target, so the matrix that maps the source back
            // onto the target must be the inverse of Motion.
            Assert.True(Shapes.Motion.TryGetInverse(out var expected));
            // Only rows 0 to 2 are compared. Translations are in model units on a terrain about 50
            // units wide, so they get 0.3; the rotation entries are unitless and get 0.01.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    Assert.True(Math.Abs(result.Matrix[r, c] - expected[r, c]) < (c == 3 ? 0.3 : 0.01), $"[{r},{c}] {result.Matrix[r, c]} vs {expected[r, c]}");
            Assert.True(result.Rms < result.RmsBefore / 20, $"{result.Rms} vs {result.RmsBefore}");
            // The progress callback must stay within 0 to 100 and end at exactly 100. It must also
            // report at least one value strictly between 70 and 100 before the end.
            Assert.True(progress.All(v => v >= 0 && v <= 100) && progress.Last() == 100 && progress.Any(v => v > 70 && v < 100));
        }

        [Fact]
        public void FailedFeatureRegistrationFallsBackToPcaOrThrows()
        {
            var target = Shapes.Terrain(24);
            var settings = AlignmentSettings.Veloce;
            // No registration can find 100000 matches, so feature registration must fail and the
            // PCA fallback has to produce the alignment.
            settings.FeatureMinMatches = 100000;
            var result = ScanAligner.AlignRigid(target, Shapes.Moved(target, Shapes.Motion), settings, null);
            Assert.True(result.Rms < result.RmsBefore / 20, $"{result.Rms} vs {result.RmsBefore}");

            settings.UsePcaFallback = false;
            var log = new System.Collections.Generic.List<string>();
            var scaled = Shapes.Moved(target, Shapes.Motion);
            // Scaling by 1.2 about the origin means no rigid motion fits the source. With the
            // fallback off, the run must throw, after logging a message that starts with
            // "Attenzione".
            for (int i = 0; i < scaled.Vertices.Count; i++) scaled.Vertices[i] = new Point3d(1.2 * new Vector3d(scaled.Vertices[i]));
            Assert.Throws<InvalidOperationException>(() => ScanAligner.AlignRigid(target, scaled, settings, (v, m) => log.Add(m)));
            Assert.Contains(log, m => m.StartsWith("Attenzione"));
        }

        [Fact]
        public void BestFitRigidRecoversAKnownPose()
        {
            var rng = new Random(3);
            var source = Enumerable.Range(0, 30).Select(_ => new Point3d(rng.NextDouble() * 10, rng.NextDouble() * 10, rng.NextDouble() * 10)).ToArray();
            var motion = Shapes.Motion;
            // The target points are the source under an exact rigid motion, so the fit can match
            // the motion to 9 decimal places.
            var fit = LinearAlgebraUtils.BestFitRigid(source, LinearAlgebraUtils.TransformPoints(source, motion));
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(motion[r, c], fit[r, c], 9);
            // Two point pairs leave any rotation about their common line undetermined, and the
            // test expects BestFitRigid to reject them with ArgumentException.
            Assert.Throws<ArgumentException>(() => LinearAlgebraUtils.BestFitRigid(source.Take(2).ToArray(), source.Take(2).ToArray()));
        }

        [Fact]
        public void KdTreeFindsWhatABruteForceSearchFinds()
        {
            var rng = new Random(5);
            Point3d Random() => new Point3d(rng.NextDouble(), rng.NextDouble(), rng.NextDouble());
            var points = Enumerable.Range(0, 500).Select(_ => Random()).ToArray();
            var tree = new KdTree3d(points);
            for (int q = 0; q < 50; q++)
            {
                var query = Random();
                var expected = Enumerable.Range(0, points.Length).OrderBy(i => query.DistanceTo(points[i])).Take(7).ToArray();
                tree.FindNearest(query, out int nearest, out double distance);
                Assert.Equal(expected[0], nearest);
                // The comparison checks the order as well as the members, so FindNearestK must
                // return the 7 neighbours sorted from nearest to farthest.
                Assert.Equal(expected, tree.FindNearestK(query, 7).Select(n => n.index).ToArray());
            }
        }

        [Fact]
        public void IcpThrowsWhenTooFewCorrespondencesRemain()
        {
            var target = Shapes.Terrain(24);
            var (points, normals) = MeshSampling.SurfaceSamples(target, 2000, new Random(1));
            var surface = new TargetSurface(points, normals);
            // The start pose lifts every sample 40 units in Z, well above the terrain, whose
            // height stays roughly within 0 to 12.
            var far = Transform.Translation(new Vector3d(0, 0, 40));
            Assert.Throws<InvalidOperationException>(() => IcpAlignment.RunPointToPointStage(
                points, normals, surface, far, 500, 5, 0.9, 1.0, 0.0, 1e-9, new Random(1), 1, null, 0, 1));
        }
    }
}
