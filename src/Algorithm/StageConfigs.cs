namespace ScanAlignRhino.Algorithm
{
    /// <summary>
    /// One point-to-point ICP stage. Distances are relative to the target diagonal.
    /// </summary>
    public sealed class PointToPointStageConfig
    {
        public int SampleLimit;
        public int Iterations;
        public double KeepFraction;
        public double MaxDistanceRelative;
        public double MinAbsNormalDot;
    }

    /// <summary>
    /// One point-to-plane ICP stage: the point-to-point fields plus per-step caps on rotation (in
    /// degrees) and translation (relative to the target diagonal).
    /// </summary>
    public sealed class PointToPlaneStageConfig
    {
        public int SampleLimit;
        public int Iterations;
        public double KeepFraction;
        public double MaxDistanceRelative;
        public double MinAbsNormalDot;
        public double MaxRotationDegrees;
        public double MaxTranslationRelative;
    }
}
