/*
 * Compares byte arrays byte by byte and returns the first difference, else the length difference,
 * so {1,5} vs {1,2} gives 3 and {1} vs {1,2} gives -1.
 */
using System.Collections.Generic;

namespace DLib.v2
{
    internal class ByteComparer : Comparer<byte[]>, IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y)
        {
            return (Compare(x, y) == 0);
        }

        public int GetHashCode(byte[] x)
        {
            return (x != null) ? x.Length : 0;
        }

        public override int Compare(byte[] x, byte[] y)
        {
            // A null on either side compares equal to anything, so Equals also returns true.
            if (x == null || y == null)
            { 
                return 0;
            }

            int diff = 0;
            for (int i = 0; i < x.Length && i < y.Length; ++i)
            {
                diff = x[i] - y[i];
                if (diff != 0)
                {
                    return diff;
                }
            }

            diff = x.Length - y.Length;

            return diff;
        }
    }
}
