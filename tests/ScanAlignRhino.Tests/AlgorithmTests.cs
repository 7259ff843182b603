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
            var result = ScanAligner.AlignRigid(target, source, AlignmentSettings.Veloce, null);

            Assert.True(Shapes.Motion.TryGetInverse(out var expected));
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    Assert.True(Math.Abs(result.Matrix[r, c] - expected[r, c]) < (c == 3 ? 0.3 : 0.01), $"[{r},{c}] {result.Matrix[r, c]} vs {expected[r, c]}");
            Assert.True(result.Rms < result.RmsBefore / 20, $"{result.Rms} vs {result.RmsBefore}");
        }
    }
}
