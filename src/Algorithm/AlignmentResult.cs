/*
 * Holds the outcome of an alignment: the pose, residual statistics, timing, and the target
 * diagonal used to express RMS as percentages.
 */
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm
{
    public sealed class AlignmentResult
    {
        public Transform Matrix;
        public double Rms;
        public double Median;
        public double P95;
        public int Correspondences;
        public int Iterations;
        public double ElapsedSeconds;
        public double TargetDiagonal;
        public double RmsBefore;

        /// <summary>
        /// RMS as a percentage of the target diagonal, e.g. RMS 2 on diagonal 400 gives 0.5; NaN
        /// when the diagonal is not positive.
        /// </summary>
        public double DeviationPercentBefore => TargetDiagonal > 0.0 ? RmsBefore / TargetDiagonal * 100.0 : double.NaN;
        public double DeviationPercentAfter => TargetDiagonal > 0.0 ? Rms / TargetDiagonal * 100.0 : double.NaN;
    }
}
