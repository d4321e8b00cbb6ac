/*
 * Orders byte arrays. The base comparer compares bytes pairwise and ranks a shorter array with an
 * equal prefix first. The derived one compares ByteConverter strings, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DLib.Common
{
	class ByteArrayComparer : IComparer<byte []> 
	{
		public virtual int Compare(byte [] b1, byte [] b2)
		{
			int minLen = Math.Min(b1.Length, b2.Length), i = 0, ret = 0;
			for (; i < minLen; i++)
			{
				ret = b1[i] - b2[i];
				if (ret != 0)
					return ret;
			}
			// With equal prefixes, {1,2} against {1,2,3} gives -1, and equal lengths cancel out to
			// 0.
			if (ret == 0)
			{
				if (b1.Length == minLen)
					ret --;
				if (b2.Length == minLen)
					ret ++;
			}
			return ret;
		}
	}

	class ByteArrayStringComparer : ByteArrayComparer
	{
		public override int Compare(byte [] b1, byte [] b2)
		{
			return String.Compare(ByteConverter.ToString(b1), ByteConverter.ToString(b2), 
				StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
