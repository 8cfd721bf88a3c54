using System;
using System.Collections.Generic;
using System.IO;

namespace CALRIVIO.Parsers.Utility
{
    /// <summary>Shannon entropy of bytes, in bits per byte (0 to 8).</summary>
    public static class Entropy
    {
        /// <summary>How many points FileEntropy gives at most, and its smallest window.</summary>
        private const int MapPoints = 100;
        private const int MinWindow = 256;

        /// <summary>(offset, entropy) of each window from offset to the end, windows starting step bytes apart.</summary>
        public static IEnumerable<(long, double)> EntropyForRange(Stream s, long window, long step, long offset)
        {
            var buffer = new byte[window];
            for (long pos = offset; pos < s.Length; pos += step)
            {
                s.Seek(pos, SeekOrigin.Begin);
                int total = s.ReadAtLeast(buffer, buffer.Length, false);
                yield return (pos, Shannon(buffer.AsSpan(0, total)));
            }
        }

        /// <summary>Entropy map of the whole stream: at most 100 adjoining windows.</summary>
        public static IEnumerable<(long, double)> FileEntropy(Stream s)
        {
            long window = Math.Max(MinWindow, (s.Length + MapPoints - 1) / MapPoints);
            return EntropyForRange(s, window, window, 0);
        }

        public static double Shannon(ReadOnlySpan<byte> data)
        {
            if (data.Length == 0)
                return 0;
            Span<int> counts = stackalloc int[256];
            foreach (var b in data)
                counts[b]++;
            double h = 0;
            foreach (var c in counts)
                if (c > 0)
                {
                    double p = (double)c / data.Length;
                    h -= p * Math.Log2(p);
                }
            return h;
        }
    }
}
