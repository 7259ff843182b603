/*
 * Builds a 45-value local shape descriptor and a saliency score for every point from its nearest
 * neighbors, then pairs source points with target points by descriptor similarity.
 * ComputeDescriptors queries a KdTree3d for each point, bins the neighbors' offsets and normals
 * relative to the point's own normal into normalized histograms, appends eigenvalue and normal
 * statistics, and scales each descriptor to unit length. MatchLocalDescriptors first runs
 * StandardizeDescriptorPair on both sets together, then finds each source's two nearest targets
 * and filters them by distance ratio, a mutual top-3 check and saliency. Surviving pairs are
 * chosen greedily so that no source or target is used twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Rhino.Geometry;

namespace ScanAlignRhino.Algorithm;

public static class LocalShapeDescriptors
{
    /// <summary>
    /// Layout: 25 cells of the 5x5 height/perpendicular histogram, 6 radial bins, 6
    /// normal-agreement bins, then 8 scalar features, so 25 + 6 + 6 + 8 = 45.
    /// </summary>
    private const int DescriptorLength = 45;

    public static (double[][] Descriptors, double[] Saliency) ComputeDescriptors(
        Point3d[] points,
        Vector3d[] normals,
        int neighborCount)
    {
        int n = points.Length;
        // Each point needs neighborCount other points plus room to discard itself, so smaller
        // samples are rejected outright.
        if (n < neighborCount + 2)
            throw new InvalidOperationException($"Campione troppo piccolo ({n}) per {neighborCount} vicini.");

        var tree = new KdTree3d(points);
        var descriptors = new double[n][];
        var saliency = new double[n];
        double eps = LinearAlgebraUtils.Epsilon;

        for (int i = 0; i < n; i++)
        {
            Point3d center = points[i];
            Vector3d normal = normals[i];
            // One extra neighbor is requested because the point itself, and any coincident
            // duplicate, is skipped below.
            var neighbors = tree.FindNearestK(center, Math.Min(neighborCount + 1, n));
            var idx = new List<int>(neighborCount);

            foreach (var (index, distance) in neighbors)
            {
                if (index == i || distance <= eps) continue;
                idx.Add(index);
                if (idx.Count >= neighborCount) break;
            }

            // With fewer than 8 usable neighbors the descriptor stays all zeros and saliency stays
            // 0; the later unit-length step leaves zero vectors untouched.
            if (idx.Count < 8)
            {
                descriptors[i] = new double[DescriptorLength];
                continue;
            }

            int count = idx.Count;
            var rels = new Vector3d[count];
            var dists = new double[count];
            var neighborNormals = new Vector3d[count];
            int valid = 0;
            // Compacts offsets, distances and neighbor normals into the first `valid` slots,
            // skipping any zero-length offset.
            for (int k = 0; k < count; k++)
            {
                Vector3d rel = points[idx[k]] - center;
                double distance = rel.Length;
                if (distance <= eps) continue;
                rels[valid] = rel;
                dists[valid] = distance;
                neighborNormals[valid] = normals[idx[k]];
                valid++;
            }

            if (valid < 8)
            {
                descriptors[i] = new double[DescriptorLength];
                continue;
            }

            // Trimming matters because the histograms, Mean and StdDev read whole arrays, and
            // unfilled slots would count as zeros.
            Array.Resize(ref rels, valid);
            Array.Resize(ref dists, valid);
            Array.Resize(ref neighborNormals, valid);

            // Dividing by this 90th-percentile neighbor distance makes the features independent of
            // the mesh scale; neighbors farther than the scale clip to 1.
            double dScale = Math.Max(LinearAlgebraUtils.Quantile(dists, 0.9), eps);
            var beta = new double[valid];
            var perpendicular = new double[valid];
            var radial = new double[valid];
            var normalDot = new double[valid];
            var absNormalDot = new double[valid];

            for (int k = 0; k < valid; k++)
            {
                Vector3d direction = rels[k] / dists[k];
                // The offset is split into height along the normal (beta) and in-plane distance
                // (perpendicular) by Pythagoras. The squared value is floored at 0 because
                // rounding can make it slightly negative.
                double dotNormal = rels[k] * normal;
                beta[k] = Clip01(Math.Abs(dotNormal) / dScale);
                double perpendicularSquared = Math.Max(dists[k] * dists[k] - dotNormal * dotNormal, 0.0);
                perpendicular[k] = Clip01(Math.Sqrt(perpendicularSquared) / dScale);
                radial[k] = Clip01(dists[k] / dScale);
                // Absolute cosines are used so that flipped normals count as agreeing.
                normalDot[k] = Clip01(Math.Abs(neighborNormals[k] * normal));
                absNormalDot[k] = Clip01(Math.Abs(direction * normal));
            }

            // Cell index is x * 5 + y. For example, beta 0.45 and perpendicular 0.9 give x = 2 and
            // y = 4, which is cell 14.
            double[] hist2 = Histogram2D(beta, perpendicular, 5, 5);
            double[] histRadial = Histogram1D(radial, 6);
            double[] histNormal = Histogram1D(normalDot, 6);
            // Turns bin counts into fractions of the neighbor count, so descriptors from different
            // neighbor counts are comparable.
            NormalizeSum(hist2);
            NormalizeSum(histRadial);
            NormalizeSum(histNormal);

            // This is the second moment of the scaled offsets about the center point, not about
            // the neighbors' mean.
            Matrix<double> covariance = DenseMatrix.Create(3, 3, 0.0);
            for (int k = 0; k < valid; k++)
            {
                Vector3d unit = rels[k] / dScale;
                covariance[0, 0] += unit.X * unit.X;
                covariance[0, 1] += unit.X * unit.Y;
                covariance[0, 2] += unit.X * unit.Z;
                covariance[1, 0] += unit.Y * unit.X;
                covariance[1, 1] += unit.Y * unit.Y;
                covariance[1, 2] += unit.Y * unit.Z;
                covariance[2, 0] += unit.Z * unit.X;
                covariance[2, 1] += unit.Z * unit.Y;
                covariance[2, 2] += unit.Z * unit.Z;
            }
            covariance /= Math.Max(valid, 1);

            var evd = covariance.Evd(Symmetricity.Symmetric);
            // Eigenvalues are floored at 0 and sorted ascending, so eigen[2] is the largest and
            // eigen[0] the smallest.
            double[] eigen = evd.EigenValues
                .Select(v => Math.Max(v.Real, 0.0))
                .OrderBy(v => v)
                .ToArray();
            double eigenSum = eigen[0] + eigen[1] + eigen[2];
            double eigenSumSafe = Math.Max(eigenSum, eps);
            double eigenMaxSafe = Math.Max(eigen[2], eps);
            // For example, eigenvalues 0, 0.1 and 1 give linearity 0.9, planarity 0.1, sphericity
            // 0 and anisotropy 0.
            double linearity = (eigen[2] - eigen[1]) / eigenMaxSafe;
            double planarity = (eigen[1] - eigen[0]) / eigenMaxSafe;
            double sphericity = eigen[0] / eigenMaxSafe;
            double anisotropy = eigen[0] / eigenSumSafe;
            double normalVariation = 1.0 - Mean(normalDot);
            var tail = new[]
            {
                linearity, planarity, sphericity, anisotropy,
                Mean(normalDot), StdDev(normalDot), Mean(absNormalDot), StdDev(absNormalDot)
            };

            var descriptor = new double[DescriptorLength];
            Array.Copy(hist2, 0, descriptor, 0, 25);
            Array.Copy(histRadial, 0, descriptor, 25, 6);
            Array.Copy(histNormal, 0, descriptor, 31, 6);
            Array.Copy(tail, 0, descriptor, 37, 8);
            descriptors[i] = descriptor;
            // For example, normal variation 0.2, anisotropy 0.1 and sphericity 0.3 give 0.1 + 0.03
            // + 0.06 = 0.19.
            saliency[i] = 0.5 * normalVariation + 0.3 * anisotropy + 0.2 * sphericity;
        }

        // Every descriptor is scaled to unit length in place; all-zero descriptors from sparse
        // neighborhoods are skipped by the norm check.
        foreach (var descriptor in descriptors)
        {
            double norm = 0.0;
            foreach (double v in descriptor) norm += v * v;
            norm = Math.Sqrt(norm);
            if (norm > eps)
            {
                for (int k = 0; k < descriptor.Length; k++)
                    descriptor[k] /= norm;
            }
        }

        return (descriptors, saliency);
    }

    private static double Clip01(double v) => v < 0.0 ? 0.0 : v > 1.0 ? 1.0 : v;

    private static double Mean(double[] v) => v.Length == 0 ? 0.0 : v.Sum() / v.Length;

    /// <summary>
    /// Population standard deviation, dividing by the count rather than count − 1.
    /// </summary>
    private static double StdDev(double[] v)
    {
        if (v.Length == 0) return 0.0;
        double mean = Mean(v);
        double s = 0.0;
        foreach (double x in v) s += (x - mean) * (x - mean);
        return Math.Sqrt(s / v.Length);
    }

    /// <summary>
    /// The divisor is at least 1, so an empty histogram stays zero instead of dividing by zero.
    /// </summary>
    private static void NormalizeSum(double[] v)
    {
        double s = v.Sum();
        double d = Math.Max(s, 1.0);
        for (int i = 0; i < v.Length; i++) v[i] /= d;
    }

    /// <summary>
    /// Inputs are expected in [0,1]. A value of exactly 1.0 lands on index `bins`, so it is clamped
    /// into the last bin. For example, 0.5 with 6 bins goes to bin 3.
    /// </summary>
    private static double[] Histogram1D(double[] values, int bins)
    {
        var h = new double[bins];
        foreach (double value in values)
        {
            int bin = (int)(value * bins);
            if (bin >= bins) bin = bins - 1;
            if (bin < 0) bin = 0;
            h[bin] += 1.0;
        }
        return h;
    }

    /// <summary>
    /// Flattened row-major by x: cell (x, y) is stored at x * binsY + y.
    /// </summary>
    private static double[] Histogram2D(double[] xValues, double[] yValues, int binsX, int binsY)
    {
        var h = new double[binsX * binsY];
        for (int k = 0; k < xValues.Length; k++)
        {
            int x = (int)(xValues[k] * binsX);
            if (x >= binsX) x = binsX - 1;
            if (x < 0) x = 0;
            int y = (int)(yValues[k] * binsY);
            if (y >= binsY) y = binsY - 1;
            if (y < 0) y = 0;
            h[x * binsY + y] += 1.0;
        }
        return h;
    }

    /// <summary>
    /// Z-scores every dimension using a mean and population deviation pooled over both sets, so
    /// source and target share one scale. Dimensions whose deviation is under 1e-8 use 1, which
    /// makes a constant dimension zero rather than dividing by zero. Every row must hold at least
    /// DescriptorLength values.
    /// </summary>
    public static (double[][] SourceDescriptorsSt, double[][] TargetDescriptorsSt) StandardizeDescriptorPair(
        double[][] source,
        double[][] target)
    {
        int dim = DescriptorLength;
        var mean = new double[dim];
        var std = new double[dim];

        int n = source.Length + target.Length;
        for (int d = 0; d < dim; d++)
        {
            double sum = 0.0;
            foreach (var row in source) sum += row[d];
            foreach (var row in target) sum += row[d];
            mean[d] = sum / n;
        }

        for (int d = 0; d < dim; d++)
        {
            double ss = 0.0;
            foreach (var row in source)
            {
                double delta = row[d] - mean[d];
                ss += delta * delta;
            }
            foreach (var row in target)
            {
                double delta = row[d] - mean[d];
                ss += delta * delta;
            }

            double variance = ss / n;
            double stdValue = Math.Sqrt(variance);
            std[d] = stdValue < 1e-8 ? 1.0 : stdValue;
        }

        // After standardizing, each row is rescaled to unit length, so squared distances between
        // rows lie between 0 and 4.
        double[][] Standardize(double[][] rows)
        {
            var outRows = new double[rows.Length][];
            for (int i = 0; i < rows.Length; i++)
            {
                var row = new double[dim];
                double norm2 = 0.0;
                for (int d = 0; d < dim; d++)
                {
                    row[d] = (rows[i][d] - mean[d]) / std[d];
                    norm2 += row[d] * row[d];
                }
                double norm = Math.Sqrt(norm2);
                if (norm > LinearAlgebraUtils.Epsilon)
                {
                    for (int d = 0; d < dim; d++) row[d] /= norm;
                }
                outRows[i] = row;
            }
            return outRows;
        }

        return (Standardize(source), Standardize(target));
    }

    public static (int[] SampleIndicesSource, int[] SampleIndicesTarget, double[] MatchQuality) MatchLocalDescriptors(
        double[][] sourceDescriptors,
        double[][] targetDescriptors,
        double[] sourceSaliency,
        double[] targetSaliency,
        double matchRatio,
        int minMatches,
        int maxMatches)
    {
        // The full nSrc × nTgt squared-distance matrix is kept, because it is read by row for the
        // best targets and by column for the mutual check.
        var (srcSt, tgtSt) = StandardizeDescriptorPair(sourceDescriptors, targetDescriptors);
        int nSrc = srcSt.Length;
        int nTgt = tgtSt.Length;
        int dim = DescriptorLength;
        var distSq = new double[nSrc][];

        for (int i = 0; i < nSrc; i++)
        {
            distSq[i] = new double[nTgt];
            for (int j = 0; j < nTgt; j++)
            {
                double sum = 0.0;
                for (int d = 0; d < dim; d++)
                {
                    double delta = srcSt[i][d] - tgtSt[j][d];
                    sum += delta * delta;
                }
                distSq[i][j] = Math.Max(sum, 0.0);
            }
        }

        var bestForSource = new int[nSrc];
        var bestD1 = new double[nSrc];
        var bestD2 = new double[nSrc];

        // Tracks the smallest and second-smallest distances in one pass; a new best pushes the old
        // best down to second.
        for (int i = 0; i < nSrc; i++)
        {
            int best1 = -1, best2 = -1;
            double d1 = double.PositiveInfinity, d2 = double.PositiveInfinity;
            for (int j = 0; j < nTgt; j++)
            {
                double value = distSq[i][j];
                if (value < d1)
                {
                    best2 = best1; d2 = d1;
                    best1 = j; d1 = value;
                }
                else if (value < d2)
                {
                    best2 = j; d2 = value;
                }
            }
            bestForSource[i] = best1;
            bestD1[i] = d1;
            // With a single target there is no second match, so d2 is set to d1 and the quality
            // ratio becomes 1.
            bestD2[i] = best2 >= 0 ? d2 : d1;
        }

        // Mutual check: a pair is kept only if the source is among the 3 nearest sources of its
        // best target.
        int kBi = Math.Min(3, nSrc);
        var topSourcePerTarget = new HashSet<int>[nTgt];
        for (int j = 0; j < nTgt; j++) topSourcePerTarget[j] = new HashSet<int>();
        for (int j = 0; j < nTgt; j++)
        {
            var columnTop = Enumerable.Range(0, nSrc)
                .OrderBy(i => distSq[i][j])
                .Take(kBi);
            foreach (int i in columnTop) topSourcePerTarget[j].Add(i);
        }

        var matchQuality = new double[nSrc];
        for (int i = 0; i < nSrc; i++)
        {
            // Quality is the ratio of the nearest to the second-nearest descriptor distance, and
            // lower means more distinctive. For example, d1 = 0.25 and d2 = 1 give 0.5.
            matchQuality[i] = Math.Sqrt(bestD1[i] / Math.Max(bestD2[i], 1e-12));
        }

        // Points in the lowest 10% of saliency on either side are rejected as too featureless to
        // match reliably.
        double lowSourceCut = LinearAlgebraUtils.Quantile(sourceSaliency, 0.10);
        double lowTargetCut = LinearAlgebraUtils.Quantile(targetSaliency, 0.10);
        var candidates = new List<(double Score, int Source, int Target)>();

        for (int i = 0; i < nSrc; i++)
        {
            int j = bestForSource[i];
            if (j < 0) continue;
            bool biDir = topSourcePerTarget[j].Contains(i);
            bool detailOk = sourceSaliency[i] >= lowSourceCut && targetSaliency[j] >= lowTargetCut;
            if (biDir && detailOk && matchQuality[i] <= matchRatio)
            {
                // Lower scores are better: the distance adds a small penalty and the smaller of
                // the two saliencies subtracts a bonus.
                double score = matchQuality[i] + 0.08 * Math.Sqrt(bestD1[i]) - 0.05 * Math.Min(sourceSaliency[i], targetSaliency[j]);
                candidates.Add((score, i, j));
            }
        }

        // If the filters leave too few pairs, every source's best target is used instead, with no
        // filtering and a slightly heavier distance weight.
        if (candidates.Count < minMatches)
        {
            candidates.Clear();
            for (int i = 0; i < nSrc; i++)
            {
                int j = bestForSource[i];
                if (j < 0) continue;
                double score = matchQuality[i] + 0.10 * Math.Sqrt(bestD1[i]);
                candidates.Add((score, i, j));
            }
        }

        // Greedy one-to-one selection in ascending score order: a pair is skipped if its source or
        // target is already taken, and selection stops at maxMatches.
        candidates.Sort((a, b) => a.Score.CompareTo(b.Score));
        var chosen = new List<(double Score, int Source, int Target)>();
        var usedSrc = new HashSet<int>();
        var usedTgt = new HashSet<int>();

        foreach (var candidate in candidates)
        {
            if (usedSrc.Contains(candidate.Source) || usedTgt.Contains(candidate.Target)) continue;
            chosen.Add(candidate);
            usedSrc.Add(candidate.Source);
            usedTgt.Add(candidate.Target);
            if (chosen.Count >= maxMatches) break;
        }

        // This can still fail after the fallback, because one-to-one conflicts can drop pairs
        // below minMatches.
        if (chosen.Count < minMatches)
            throw new InvalidOperationException(
                $"La forma locale non ha prodotto abbastanza corrispondenze ({chosen.Count}). " +
                "Le mesh potrebbero avere scala diversa, pochissima sovrapposizione o dettagli troppo uniformi.");

        return (
            chosen.Select(c => c.Source).ToArray(),
            chosen.Select(c => c.Target).ToArray(),
            chosen.Select(c => c.Score).ToArray());
    }
}
