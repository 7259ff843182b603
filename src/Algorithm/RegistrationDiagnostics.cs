/*
 * Mutable holder for match counts, inlier counts and quality measures.
 */
namespace ScanAlignRhino.Algorithm;

public sealed class RegistrationDiagnostics
{
    public int FeatureMatches;
    public int GlobalInliers;
    public double GlobalRms;
    public double GlobalNormalDot;
    public double MeanMatchQuality;
}
