/*
 * Supplies the tuning parameters for scan alignment. Fields with initializers hold values that
 * every preset shares. The three static preset properties fill in the sample counts, iteration
 * budgets and ICP stage tables that differ between presets. Each preset getter builds a fresh
 * instance on every read, so a caller may change the returned object without affecting later
 * reads. ForPreset maps a QualityPreset value to one of those getters.
 */
namespace ScanAlignRhino.Algorithm
{
    public sealed class AlignmentSettings
    {
        /// <summary>
        /// None of the preset initializers below assigns the fields from here to RandomSeed, so
        /// each of them keeps the same initial value in every preset.
        /// </summary>
        public double FeatureMatchRatio = 0.965;
        public int FeatureMinMatches = 18;
        public double FeatureInlierDistanceRelative = 0.032;
        public double FeatureMinNormalDot = 0.22;
        public double FeaturePairRelativeTolerance = 0.10;
        public double FeaturePairAbsoluteToleranceRelative = 0.012;
        public double FeatureMinTriangleEdgeRelative = 0.035;
        public bool UseFeatureGlobalRegistration = true;
        public bool UsePcaFallback = true;
        public double ScaleWarningThreshold = 0.050;
        public double RelativeRmsTolerance = 1e-7;
        public double RelativeTranslationTolerance = 1e-8;
        public int RandomSeed = 20260727;

        /// <summary>
        /// These fields have no initializer. An instance made with a plain new AlignmentSettings()
        /// therefore has zero for every count and null for both stage arrays; only the preset
        /// properties fill them.
        /// </summary>
        public int FeatureSurfaceSamples;
        public int FeatureNeighbors;
        public int FeatureMaxMatches;
        public int FeatureRansacIterations;
        public int FeatureRansacScorePoints;
        public int FeatureRansacTopCandidates;
        public int FeatureSurfaceRefineIterations;
        public int FeatureSurfaceRefinePoints;
        public int PcaScoreSourcePoints;
        public int PcaScoreTargetPoints;
        public int DenseTargetSamples;
        public PointToPointStageConfig[] PointToPointStages;
        public PointToPlaneStageConfig[] PointToPlaneStages;
        public int FinalErrorSample;

        /// <summary>
        /// This preset has the smallest sample counts and iteration budgets of the three. For
        /// example, FeatureRansacIterations is 5000 here, against 12000 in Bilanciata and 22000 in
        /// Accurata.
        /// </summary>
        public static AlignmentSettings Veloce
        {
            get
            {
                // Within each stage table, later entries sample more points and keep a larger
                // fraction of pairs. They also narrow the distance cap, raise the normal threshold
                // and shrink the per-step motion limits. The first point-to-point entry sets
                // MaxDistanceRelative and MinAbsNormalDot to zero. In
                // IcpAlignment.BuildCorrespondences, a maxDistance of zero applies no cap. A
                // minAbsNormalDot of zero passes every pair there, because the dots it compares
                // are absolute values.
                return new AlignmentSettings
                {
                    FeatureSurfaceSamples = 1800,
                    FeatureNeighbors = 36,
                    FeatureMaxMatches = 600,
                    FeatureRansacIterations = 5000,
                    FeatureRansacScorePoints = 350,
                    FeatureRansacTopCandidates = 8,
                    FeatureSurfaceRefineIterations = 7,
                    FeatureSurfaceRefinePoints = 1200,
                    PcaScoreSourcePoints = 1500,
                    PcaScoreTargetPoints = 4000,
                    DenseTargetSamples = 30000,
                    PointToPointStages = new[]
                    {
                        new PointToPointStageConfig { SampleLimit = 2500, Iterations = 18, KeepFraction = 0.70, MaxDistanceRelative = 0.000, MinAbsNormalDot = 0.000 },
                        new PointToPointStageConfig { SampleLimit = 6000, Iterations = 22, KeepFraction = 0.86, MaxDistanceRelative = 0.040, MinAbsNormalDot = 0.10 }
                    },
                    PointToPlaneStages = new[]
                    {
                        new PointToPlaneStageConfig { SampleLimit = 5000, Iterations = 20, KeepFraction = 0.86, MaxDistanceRelative = 0.025, MinAbsNormalDot = 0.20, MaxRotationDegrees = 4.0, MaxTranslationRelative = 0.015 },
                        new PointToPlaneStageConfig { SampleLimit = 10000, Iterations = 25, KeepFraction = 0.94, MaxDistanceRelative = 0.010, MinAbsNormalDot = 0.45, MaxRotationDegrees = 2.0, MaxTranslationRelative = 0.006 },
                        new PointToPlaneStageConfig { SampleLimit = 18000, Iterations = 30, KeepFraction = 0.985, MaxDistanceRelative = 0.004, MinAbsNormalDot = 0.65, MaxRotationDegrees = 0.8, MaxTranslationRelative = 0.002 }
                    },
                    FinalErrorSample = 15000
                };
            }
        }

        /// <summary>
        /// This is the middle preset. It is also what ForPreset returns for any value other than
        /// Veloce and Accurata.
        /// </summary>
        public static AlignmentSettings Bilanciata
        {
            get
            {
                // The stage tables repeat Veloce's KeepFraction, distance, normal and motion-limit
                // values exactly. Only SampleLimit and Iterations are larger.
                return new AlignmentSettings
                {
                    FeatureSurfaceSamples = 3200,
                    FeatureNeighbors = 44,
                    FeatureMaxMatches = 900,
                    FeatureRansacIterations = 12000,
                    FeatureRansacScorePoints = 520,
                    FeatureRansacTopCandidates = 14,
                    FeatureSurfaceRefineIterations = 10,
                    FeatureSurfaceRefinePoints = 2000,
                    PcaScoreSourcePoints = 2500,
                    PcaScoreTargetPoints = 7500,
                    DenseTargetSamples = 60000,
                    PointToPointStages = new[]
                    {
                        new PointToPointStageConfig { SampleLimit = 4000, Iterations = 25, KeepFraction = 0.70, MaxDistanceRelative = 0.000, MinAbsNormalDot = 0.000 },
                        new PointToPointStageConfig { SampleLimit = 10000, Iterations = 30, KeepFraction = 0.86, MaxDistanceRelative = 0.040, MinAbsNormalDot = 0.10 }
                    },
                    PointToPlaneStages = new[]
                    {
                        new PointToPlaneStageConfig { SampleLimit = 8000, Iterations = 30, KeepFraction = 0.86, MaxDistanceRelative = 0.025, MinAbsNormalDot = 0.20, MaxRotationDegrees = 4.0, MaxTranslationRelative = 0.015 },
                        new PointToPlaneStageConfig { SampleLimit = 20000, Iterations = 40, KeepFraction = 0.94, MaxDistanceRelative = 0.010, MinAbsNormalDot = 0.45, MaxRotationDegrees = 2.0, MaxTranslationRelative = 0.006 },
                        new PointToPlaneStageConfig { SampleLimit = 40000, Iterations = 50, KeepFraction = 0.985, MaxDistanceRelative = 0.004, MinAbsNormalDot = 0.65, MaxRotationDegrees = 0.8, MaxTranslationRelative = 0.002 }
                    },
                    FinalErrorSample = 30000
                };
            }
        }

        /// <summary>
        /// This preset has the largest budgets. Unlike the other two, it also tightens the stage
        /// thresholds.
        /// </summary>
        public static AlignmentSettings Accurata
        {
            get
            {
                // For example, the last point-to-plane entry keeps 0.99 of pairs, caps distance at
                // 0.003 and uses MaxRotationDegrees 0.6. In the other presets the same entry uses
                // 0.985, 0.004 and 0.8.
                return new AlignmentSettings
                {
                    FeatureSurfaceSamples = 4500,
                    FeatureNeighbors = 52,
                    FeatureMaxMatches = 1200,
                    FeatureRansacIterations = 22000,
                    FeatureRansacScorePoints = 800,
                    FeatureRansacTopCandidates = 20,
                    FeatureSurfaceRefineIterations = 14,
                    FeatureSurfaceRefinePoints = 3200,
                    PcaScoreSourcePoints = 4000,
                    PcaScoreTargetPoints = 10000,
                    DenseTargetSamples = 100000,
                    PointToPointStages = new[]
                    {
                        new PointToPointStageConfig { SampleLimit = 6000, Iterations = 35, KeepFraction = 0.70, MaxDistanceRelative = 0.000, MinAbsNormalDot = 0.000 },
                        new PointToPointStageConfig { SampleLimit = 15000, Iterations = 42, KeepFraction = 0.88, MaxDistanceRelative = 0.035, MinAbsNormalDot = 0.15 }
                    },
                    PointToPlaneStages = new[]
                    {
                        new PointToPlaneStageConfig { SampleLimit = 12000, Iterations = 40, KeepFraction = 0.88, MaxDistanceRelative = 0.022, MinAbsNormalDot = 0.25, MaxRotationDegrees = 3.5, MaxTranslationRelative = 0.012 },
                        new PointToPlaneStageConfig { SampleLimit = 30000, Iterations = 55, KeepFraction = 0.95, MaxDistanceRelative = 0.008, MinAbsNormalDot = 0.50, MaxRotationDegrees = 1.5, MaxTranslationRelative = 0.004 },
                        new PointToPlaneStageConfig { SampleLimit = 60000, Iterations = 65, KeepFraction = 0.99, MaxDistanceRelative = 0.003, MinAbsNormalDot = 0.70, MaxRotationDegrees = 0.6, MaxTranslationRelative = 0.0015 }
                    },
                    FinalErrorSample = 60000
                };
            }
        }

        /// <summary>
        /// Any value not matched by the two cases falls to the default branch and yields
        /// Bilanciata. That includes QualityPreset.Bilanciata itself and an undefined enum value
        /// cast from an integer.
        /// </summary>
        public static AlignmentSettings ForPreset(QualityPreset preset)
        {
            switch (preset)
            {
                case QualityPreset.Veloce:
                    return Veloce;
                case QualityPreset.Accurata:
                    return Accurata;
                default:
                    return Bilanciata;
            }
        }
    }
}
