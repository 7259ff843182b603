/*
 * Draws random index subsets without replacement and gathers array elements by those indices, for
 * picking point and normal samples.
 */
using System;

namespace ScanAlignRhino.Algorithm
{
    public static class SamplingUtils
    {
        public static int[] SampleIndices(int count, int maximum, Random rng)
        {
            // When the count is within the limit, every index is returned in order and rng is not
            // consumed.
            if (count <= maximum)
            {
                var all = new int[count];
                for (int i = 0; i < count; i++) all[i] = i;
                return all;
            }

            var indices = new int[count];
            for (int i = 0; i < count; i++) indices[i] = i;

            // A partial Fisher–Yates shuffle: after i swaps the first i slots hold a uniform
            // sample without replacement, so only maximum draws are made.
            for (int i = 0; i < maximum; i++)
            {
                int j = i + rng.Next(count - i);
                (indices[i], indices[j]) = (indices[j], indices[i]);
            }

            var result = new int[maximum];
            Array.Copy(indices, result, maximum);
            return result;
        }

        public static T[] Take<T>(T[] source, int[] indices)
        {
            var result = new T[indices.Length];
            for (int i = 0; i < indices.Length; i++) result[i] = source[indices[i]];
            return result;
        }
    }
}
