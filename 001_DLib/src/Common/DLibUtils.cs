/*
 * Matches stored column values against filter conditions, mostly on byte arrays that ByteConverter
 * turns into strings, numbers or dates. For string columns, SearchPatternData prepares a filter
 * once: a lowercased value, its bytes and a weighted checksum, plus the same for every member of a
 * ValuesInSet list. QuickStringEval judges a row from only its stored length, checksum and first
 * bytes, answering Yes, No or Uncertain. Uncertain means the full string must still be tested,
 * which EvaluateStringCondition does; for ValuesInSet a bit mask names the members still open. The
 * FromList methods scan a key-to-value dictionary and copy matching entries into a caller's result
 * dictionary, while EvaluateCondition tests one value of any supported type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;

using DLibCommon;
using Logger;
using UpdaterLib;
using MiscUtils;
using Filtering;
using MiscUtils.Configuration;
using DLib.v2.Settings;
using System.Configuration.Install;
using DLibCommon.Meta;
using Microsoft.Win32;
using DLibCommon.Comparers;
using DLib.v2;
using MiscUtils.CommonDialogs;
using System.Deployment.Application;
using System.Security.Permissions;

namespace DLib.Common
{
    /// <summary>
    /// Stateless helpers; the two constants are the wildcards understood by Like and by the Like
    /// branch of QuickStringEval.
    /// </summary>
    public static class DLibUtils
    {
        private const char anySequence = '*';
        private const char anyChar = '?';

        /// <summary>
        /// Holds a filter condition already lowercased and converted, so per-row checks do not redo
        /// the conversion. The ValuesInSet lists stay null unless the operator is ValuesInSet and
        /// the filter carried at least one value; when filled, the three lists run in parallel,
        /// index i in each describing the same member.
        /// </summary>
        public class SearchPatternData
        {
            public string m_stringVal = "";
            public byte[] m_byteArray;
            /// <summary>
            /// Sum of each byte times its index: for bytes {97, 98} it is 0*97 + 1*98 = 98, so the
            /// first byte never counts. QuickStringEval compares it with a checksum supplied for
            /// the stored value.
            /// </summary>
            public uint m_checkSum = 0;
            public List<string> m_valuesInSetStrings;
            public List<byte[]> m_valuesInSetBytes;
            public List<uint> m_valuesInSetCheckSums;
            public FieldOperator m_fieldOp;
            public bool m_negation = false;

            public SearchPatternData(DLib.v2.Query.FilterColumnData filterColumnData)
            {
                // The value goes from bytes to string, is lowercased, then back to bytes, so
                // m_byteArray and the checksum describe the lowercased form rather than the
                // filter's raw bytes.
                m_stringVal = ByteConverter.ToString(filterColumnData.m_val).ToLowerInvariant();
                m_byteArray = ByteConverter.ToByteArray(this.m_stringVal);
                m_checkSum = 0;
                for (int i = 0; i < m_byteArray.Length; i++)
                    m_checkSum += (UInt32)(i * m_byteArray[i]);
                m_fieldOp = filterColumnData.m_fieldOperator;
                m_negation = filterColumnData.m_negation;

                if (m_fieldOp == FieldOperator.ValuesInSet && filterColumnData.m_valList != null && filterColumnData.m_valList.Count > 0)
                {
                    m_valuesInSetStrings = new List<string>(filterColumnData.m_valList.Count);
                    m_valuesInSetBytes = new List<byte[]>(filterColumnData.m_valList.Count);
                    m_valuesInSetCheckSums = new List<uint>(filterColumnData.m_valList.Count);

                    foreach (var valArr in filterColumnData.m_valList)
                    {
                        // Each member gets the same lowercase round trip and checksum as the main
                        // value, so EqualQuickEval treats members and main value alike.
                        var valStr = ByteConverter.ToString(valArr).ToLowerInvariant();
                        var valBytes = ByteConverter.ToByteArray(valStr);
                        m_valuesInSetStrings.Add(valStr);
                        m_valuesInSetBytes.Add(valBytes);

                        var csum = (UInt32)0;
                        for (int i = 0; i < valBytes.Length; i++)
                            csum += (UInt32)(i * valBytes[i]);
                        m_valuesInSetCheckSums.Add(csum);
                    }
                }
            }
        }

        /// <summary>
        /// Three-way answer of the quick checks: Yes and No are final, Uncertain means the full
        /// value must still be tested.
        /// </summary>
        internal enum QuickEvalResult
        {
            Yes = 0, No = 1, Uncertain
        }

        /// <summary>
        /// Case-insensitive wildcard match of the whole text, where '*' matches any run of
        /// characters, including none, and '?' exactly one; every other character matches only
        /// itself, so a literal '*' or '?' cannot be expressed.
        /// </summary>
        public static bool Like(string text, string pattern)
        {
            text = text.ToLowerInvariant();
            pattern = pattern.ToLowerInvariant();
            // This counts the stars; subtracting it leaves the number of non-star characters,
            // which is the least text length any match needs. For "a*d" that is 3 - 1 = 2.
            int patternLenNoStars = 0;
            for (int i = 0; i < pattern.Length; i++)
                if (anySequence == pattern[i])
                    patternLenNoStars++;
            int patternFixedCount = pattern.Length - patternLenNoStars;
            int crtTextIndex = 0;
            int crtPatternIndex = 0;
            return LikeR(ref text, ref pattern, crtTextIndex, crtPatternIndex, patternFixedCount);
        }

        /// <summary>
        /// Matches the literal run from the current positions, then at a star tries every split
        /// point recursively. patternFixedCount is how many non-star pattern characters are still
        /// unmatched, and it bounds how far a star may stretch. Trace of "abcd" against "a*d": 'a'
        /// matches (count 2 to 1), the star is skipped, and the tail "d" is tried at text positions
        /// 1, 2 and 3, failing on 'b' and 'c' and succeeding at 3, where both strings end together.
        /// </summary>
        private static bool LikeR(ref string text, ref string pattern, int crtTextIndex, int crtPatternIndex, int patternFixedCount)
        {
            while (crtTextIndex < text.Length && crtPatternIndex < pattern.Length)
            {
                // When found '*' -> return to an iterative function ...
                if (pattern[crtPatternIndex] == anySequence)
                    break;
                // ... otherwise, if characters match, continue to the next character ...
                else if (pattern[crtPatternIndex] == anyChar || pattern[crtPatternIndex] == text[crtTextIndex])
                {
                    ++crtPatternIndex;
                    ++crtTextIndex;
                    --patternFixedCount;
                }
                // (this is VERY important: if they do not match, this particular call to the recursive function fails)
                else
                    return false;
            }
            // If we reached an '*' in the pattern ...
            if (crtPatternIndex < pattern.Length)
            {
                // ... but it's also the end of the text, then the string does NOT match, unless there are no characters left after that
                if (crtTextIndex == text.Length)
                    return 0 == patternFixedCount;
                //test with the star matching only one position then >1 position - if it ever matches, this call matches
                ++crtPatternIndex;
                // Stops once the remaining text is shorter than the characters still required,
                // which prunes starts that cannot match and ends the loop.
                while (patternFixedCount <= text.Length - crtTextIndex)
                {
                    // The post-increment makes each try start one text character later, so the
                    // star absorbs zero characters, then one, then two, and so on.
                    bool result = LikeR(ref text, ref pattern, crtTextIndex++, crtPatternIndex, patternFixedCount);
                    if (result)
                        return true;
                }
                return false;
            }
            // Pattern used up: a match only if the text is used up too, so trailing text after a
            // pattern without a final star fails.
            return crtTextIndex == text.Length;
        }


        /// <summary>
        /// True when min &lt;= value &lt;= max, by clamping value into the range and checking it is
        /// unchanged; value 5 with range 1 to 3 clamps to 3 and fails. If min is greater than max
        /// the clamp always yields max, so only value == max passes.
        /// </summary>
        internal static bool ValueInRange(int value, int min, int max)
        {
            return (value == Math.Min(Math.Max(value, min), max));
        }

        #region Compare

        /// <summary>
        /// The FromList methods share one contract: they return false without touching resultKeys
        /// when the type does not fit the operator, otherwise scan every entry of values, add each
        /// match under its own key and return true even if nothing matched. resultKeys must not
        /// already hold any of those keys, since SortedDictionary.Add throws on a key already
        /// present.
        /// </summary>
        public static bool ContainsFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (crtTypeCode != TypeCode.String)
                return false;
            string valStr = ByteConverter.ToString(val);

            string tmpEntryStr;
            // Keeps entries whose value contains val, compared case-insensitively by lowercasing
            // both sides.
            foreach (KeyValuePair<uint, byte[]> entry in values)
            {
                tmpEntryStr = ByteConverter.ToString(entry.Value);
                tmpEntryStr = tmpEntryStr.ToLowerInvariant();
                valStr = valStr.ToLowerInvariant();
                if (tmpEntryStr.Contains(valStr))
                    resultKeys.Add(entry.Key, entry.Value);
            }
            return true;
        }

        /// <summary>
        /// Tests whether subStr occurs inside str, both lowercased first; a non-string type gives
        /// false rather than a comparison. An empty subStr matches any str, as string.Contains
        /// returns true for it.
        /// </summary>
        public static bool Contains(byte[] subStr, byte[] str, TypeCode crtTypeCode)
        {
            if (crtTypeCode != TypeCode.String)
                return false;
            var subStrStr = ByteConverter.ToString(subStr);
            var ss = ByteConverter.ToString(str);
            subStrStr = subStrStr.ToLowerInvariant();
            ss = ss.ToLowerInvariant();
            return ss.Contains(subStrStr);
        }

        /// <summary>
        /// Keeps entries whose value is less than val under ByteConverter's ordering for the type
        /// code; the stored value is the left operand.
        /// </summary>
        public static bool LessThanFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (!TypeUtils.TypeSupported(crtTypeCode))
                return false;

            foreach (KeyValuePair<uint, byte[]> entry in values)
                if (ByteConverter.LessThan(entry.Value, val, crtTypeCode))
                    resultKeys.Add(entry.Key, entry.Value);
            return true;
        }

        /// <summary>
        /// Mirror of LessThanFromList using GreaterThan, again with the stored value on the left.
        /// </summary>
        public static bool GreaterThanFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (!TypeUtils.TypeSupported(crtTypeCode))
                return false;

            foreach (KeyValuePair<uint, byte[]> entry in values)
                if (ByteConverter.GreaterThan(entry.Value, val, crtTypeCode))
                    resultKeys.Add(entry.Key, entry.Value);
            return true;
        }

        /// <summary>
        /// val is the pattern and each stored value the text, so Like's rules apply: whole-value
        /// match, case-insensitive, '*' and '?' as wildcards.
        /// </summary>
        public static bool LikeFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (crtTypeCode != TypeCode.String)
                return false;

            var valStr = ByteConverter.ToString(val);
            foreach (KeyValuePair<uint, byte[]> entry in values)
                if (Like(ByteConverter.ToString(entry.Value), valStr))
                    resultKeys.Add(entry.Key, entry.Value);
            return true;
        }

        /// <summary>
        /// Finds which listed values occur in values through a reverse index from value to key, so
        /// each lookup is a tree search rather than a scan of values. A null or empty valList is
        /// logged and reported as false.
        /// </summary>
        public static bool ValueInSetFromList(List<byte[]> valList, SortedDictionary<byte[], uint> revValuesPrm, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (valList == null || valList.Count == 0)
            {
                LANDETROLog.LogWarning("No values list for ValuesInSet operator.");
                return false;
            }
            var revValues = revValuesPrm;

            // Without a prebuilt index one is built here; string columns use a string comparer and
            // others a byte-wise one, so equality in the lookup follows the column type. Passing
            // revValuesPrm reuses an index across calls.
            if (revValues == null)
            {
                revValues = new SortedDictionary<byte[], uint>(crtTypeCode == TypeCode.String
                    ? new DLibCommon.Comparers.ByteArrayStringComparer() as IComparer<byte[]>
                    : new DLibCommon.Comparers.ByteArrayComparer() as IComparer<byte[]>);
                foreach (KeyValuePair<uint, byte[]> entry in values)
                    revValues.Add(entry.Value, entry.Key);
            }

            uint idx;
            foreach (var val in valList)
            {
                // A hit stores the matching key with the requested byte array, not the stored one;
                // under the string comparer the two need only compare equal.
                if (revValues.TryGetValue(val, out idx))
                    resultKeys.Add(idx, val);
            }
            return true;
        }

        #endregion Compare



        #region QuickEval

        /// <summary>
        /// Decides equality from the stored length, checksum and leading bytes without the full
        /// value. A differing length or checksum rules a match out. Otherwise the leading bytes are
        /// compared with the pattern, padded with zeros when the pattern is shorter than that
        /// prefix. When padding was needed the whole pattern fit inside the prefix, so a matching
        /// prefix proves equality: pattern "ab" against prefix {'a','b',0,0} gives Yes. If the
        /// pattern fills or exceeds the prefix, the unseen tail keeps the answer Uncertain.
        /// </summary>
        private static QuickEvalResult EqualQuickEval(byte[] patternByteArray, UInt32 patternCheckSum, UInt32 crtLen, UInt32 crtCheckSum, byte[] crtFirstBytes)
        {
            if (patternByteArray.Length != crtLen)
                return QuickEvalResult.No;
            if (patternCheckSum != crtCheckSum)
                return QuickEvalResult.No;

            int testLen = crtFirstBytes.Length;
            byte[] columnByteArray;
            bool changed = false;

            if (patternByteArray.Length < testLen)
            {
                columnByteArray = new byte[testLen];
                int i = 0;
                while (i < patternByteArray.Length)
                    columnByteArray[i] = patternByteArray[i++];
                while (i < testLen)
                    columnByteArray[i++] = 0;
                changed = true;
            }
            else
            {
                columnByteArray = patternByteArray;
            }
            for (int i = 0; i < testLen; i++)
                if (crtFirstBytes[i] != columnByteArray[i])
                    return QuickEvalResult.No;
            if (!changed)
                return QuickEvalResult.Uncertain;
            else
                return QuickEvalResult.Yes;

        }

        /// <summary>
        /// Quick answer for a string filter from the row's stored length, checksum and first bytes.
        /// valuesForFullCheck is set only for ValuesInSet, where bit i marks member i as still
        /// needing the full comparison in EvaluateStringCondition; every other operator leaves it
        /// null.
        /// </summary>
        internal static QuickEvalResult QuickStringEval(SearchPatternData patternData, UInt32 crtLen, UInt32 crtCheckSum, byte[] crtFirstBytes, out System.Collections.BitArray valuesForFullCheck)
        {
            valuesForFullCheck = null;

            if (patternData.m_fieldOp == FieldOperator.Equal)
                return EqualQuickEval(patternData.m_byteArray, patternData.m_checkSum, crtLen, crtCheckSum, crtFirstBytes);

            if (patternData.m_fieldOp == FieldOperator.ValuesInSet)
            {
                // Needs the member lists of a non-empty ValuesInSet filter. Bits start clear and a
                // No leaves them so. The first member giving Yes ends the scan at once, leaving
                // bits for later members unset; otherwise the result is Uncertain if any member
                // was, else No.
                valuesForFullCheck = new System.Collections.BitArray(patternData.m_valuesInSetBytes.Count, false);
                var minResult = QuickEvalResult.No;
                for (int i = 0; i < patternData.m_valuesInSetCheckSums.Count; i++)
                {
                    var curResult = EqualQuickEval(patternData.m_valuesInSetBytes[i], patternData.m_valuesInSetCheckSums[i], crtLen, crtCheckSum, crtFirstBytes);
                    if (curResult == QuickEvalResult.Yes)
                        return curResult;
                    if (curResult == QuickEvalResult.Uncertain)
                    {
                        valuesForFullCheck.Set(i, true);
                        minResult = QuickEvalResult.Uncertain;
                    }
                }
                return minResult;
            }

            // The prefix is lowercased to match the already lowercased pattern for the checks
            // below.
            string columnValue = ByteConverter.ToString(crtFirstBytes).ToLowerInvariant();
            if (patternData.m_fieldOp == FieldOperator.Contains)
            {
                // A pattern longer than the whole stored value cannot occur in it; otherwise the
                // prefix alone cannot settle the question.
                if (patternData.m_byteArray.Length > crtLen)
                    return QuickEvalResult.No;
                return QuickEvalResult.Uncertain;
            }
            if (patternData.m_fieldOp == FieldOperator.Less || patternData.m_fieldOp == FieldOperator.Greater)
            {
                // Compares the pattern with the prefix only. If they are equal or the pattern
                // begins with the prefix, the rest of the value decides and the answer is
                // Uncertain. Otherwise the order is already fixed inside the prefix: pattern "ac"
                // against prefix "ab" gives result > 0, so the value sorts before the pattern and
                // Less is Yes while Greater is No.
                int result = String.Compare(patternData.m_stringVal, columnValue, true);
                if (result == 0 || patternData.m_stringVal.StartsWith(columnValue, StringComparison.OrdinalIgnoreCase))
                    return QuickEvalResult.Uncertain;
                else if (result > 0 && patternData.m_fieldOp == FieldOperator.Less)
                    return QuickEvalResult.Yes;
                else if (result < 0 && patternData.m_fieldOp == FieldOperator.Greater)
                    return QuickEvalResult.Yes;
                return QuickEvalResult.No;
            }
            if (patternData.m_fieldOp == FieldOperator.Like)
            {
                // Walks pattern and prefix together. A '*' at the pattern's end accepts whatever
                // follows, giving Yes; an earlier '*' leaves the rest open. '?' or an equal
                // character moves on, and any other character is a definite No.
                for (int i = 0; i < columnValue.Length && i < patternData.m_stringVal.Length; i++)
                {
                    if (patternData.m_stringVal[i] == anySequence)
                    {
                        // If the pattern is * terminated, all strings will match
                        if (patternData.m_stringVal.Length - 1 == i)
                            return QuickEvalResult.Yes;
                        return QuickEvalResult.Uncertain;
                    }
                    if (patternData.m_stringVal[i] == anyChar || patternData.m_stringVal[i] == columnValue[i])
                        continue;

                    return QuickEvalResult.No;
                }
                // Reached when the walk ran out of prefix or pattern without meeting a star. Yes
                // needs the pattern's byte length to equal the stored length and the prefix to
                // cover the whole pattern; every other case falls through to Uncertain.
                if (patternData.m_byteArray.Length == crtLen && patternData.m_stringVal.Length <= columnValue.Length)
                    return QuickEvalResult.Yes;
            }
            if (patternData.m_fieldOp == FieldOperator.ValuesInSet)
            {
                return QuickEvalResult.Uncertain;
            }
            // Operators without a quick rule, and Like cases the prefix cannot settle, are left to
            // the full check.
            return QuickEvalResult.Uncertain;
        }


        /// <summary>
        /// Decides the condition on the complete string value, ignoring case under the invariant
        /// culture. Less and Greater put the value on the left, so Less means the value sorts
        /// before the pattern. An operator not handled here gives false.
        /// </summary>
        internal static bool EvaluateStringCondition(SearchPatternData patternData, string value, System.Collections.BitArray valuesForFullCheck)
        {
            if (patternData.m_fieldOp == FieldOperator.Equal)
            {
                return string.Compare(patternData.m_stringVal, value, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            if (patternData.m_fieldOp == FieldOperator.Contains)
            {
                return value.IndexOf(patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase) >= 0;
            }

            if (patternData.m_fieldOp == FieldOperator.Like)
            {
                return DLibUtils.Like(value, patternData.m_stringVal);
            }

            if (patternData.m_fieldOp == FieldOperator.Less)
            {
                return String.Compare(value, patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase) < 0;
            }

            if (patternData.m_fieldOp == FieldOperator.Greater)
            {
                return String.Compare(value, patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase) > 0;
            }

            if (patternData.m_fieldOp == FieldOperator.ValuesInSet)
            {
                // A null mask means every member is compared; otherwise only members whose bit
                // QuickStringEval set are compared, skipping those it already ruled out.
                var bArr = valuesForFullCheck != null
                    ? valuesForFullCheck
                    : new System.Collections.BitArray(patternData.m_valuesInSetCheckSums.Count, true);
                for (int i = 0; i < patternData.m_valuesInSetStrings.Count; i++)
                {
                    if (bArr.Get(i) && string.Compare(patternData.m_valuesInSetStrings[i], value, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return true;
                }
            }
            return false;
        }

        #endregion QuickEval

        /// <summary>
        /// Tests one stored value against a filter for any type ByteConverter handles, with the
        /// filter as pattern; operators not listed give false. Unlike the string path, nothing is
        /// lowercased here except inside Contains and Like.
        /// </summary>
        internal static bool EvaluateCondition(byte[] pattern, List<byte[]> patternList, byte[] value, FieldOperator fieldOperator, TypeCode crtTypeCode, ByteArrayComparer byteArrayComparer)
        {
            if (fieldOperator == FieldOperator.Equal)
            {
                // Dates are equal when they agree from year down to millisecond, so ticks finer
                // than a millisecond and DateTimeKind are ignored.
                if (crtTypeCode == TypeCode.DateTime)
                {
                    DateTime valDt = ByteConverter.ToDateTime(value);
                    DateTime crtDt = ByteConverter.ToDateTime(pattern);
                    if (valDt.Year != crtDt.Year || valDt.Month != crtDt.Month || valDt.Day != crtDt.Day || valDt.Hour != crtDt.Hour || valDt.Minute != crtDt.Minute || valDt.Second != crtDt.Second || valDt.Millisecond != crtDt.Millisecond)
                        return false;
                    return true;
                }
                // Equality for other types follows the supplied comparer, which also decides
                // ValuesInSet membership below.
                return byteArrayComparer.Compare(pattern, value) == 0;
            }
            if (fieldOperator == FieldOperator.Less)
            {
                // Means value < pattern, the same operand order as LessThanFromList.
                return ByteConverter.LessThan(value, pattern, crtTypeCode);
            }
            if (fieldOperator == FieldOperator.Greater)
            {
                return ByteConverter.GreaterThan(value, pattern, crtTypeCode);
            }
            if (fieldOperator == FieldOperator.Contains)
            {
                // The argument order makes the pattern the substring sought inside the value.
                return Contains(pattern, value, crtTypeCode);
            }
            if (fieldOperator == FieldOperator.Like)
            {
                if (crtTypeCode != TypeCode.String)
                    return false;
                return Like(ByteConverter.ToString(value), ByteConverter.ToString(pattern));
            }
            if (fieldOperator == FieldOperator.ValuesInSet)
            {
                // Use result variable instead of return from inside the loop because in debug mode there were strange
                // problems with it resulting in NullReferenceException at the line foreach (byte[] patternEntry in ValuesInSetBytes)
                bool result = false;
                if (patternList == null || patternList.Count == 0)
                    return false;
                foreach (byte[] patternEntry in patternList)
                {
                    if (byteArrayComparer.Compare(patternEntry, value) == 0)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// Maps a numeric status code to its resource message. A code not listed, such as any
        /// positive number, gives an empty string rather than an error.
        /// </summary>
        internal static string ErrorCodeToString(int errorCode)
        {
            string result = "";
            switch (errorCode)
            {
                case 0:
                    result = Resource.QUERY_COMPILE_SUCCESS;
                    break;
                case -1:
                    result = Resource.QUERY_EXECUTION_IN_PROGRESS;
                    break;
                case -3:
                    result = Resource.PROGRESS_OBJECT_NOT_INITIALIZED;
                    break;
                case -14:
                    result = Resource.QUERY_ON_ANONYMIZED_FIELD;
                    break;
                case -12:
                    result = Resource.QUERY_INVALID_INPUT_VALUE;
                    break;
                case -7:
                    result = Resource.QUERY_WITH_SORT_ON_EMPTY;
                    break;
                case -6:
                    result = Resource.QUERY_WITH_SORT_ON_FLAT;
                    break;
                case -8:
                    result = Resource.QUERY_WITH_NO_TABLE;
                    break;
                case -10:
                    result = Resource.QUERY_NO_COLUMNS_FOR_ANY_SEARCH;
                    break;
                case -11:
                    result = Resource.QUERY_VALUES_IN_SET_NOT_SUPPORTED;
                    break;
                case -9:
                    result = Resource.QUERY_INTERNAL_FORMAT_ERROR;
                    break;
                case -2:
                    result = Resource.QUERY_EXECUTION_FAILED;
                    break;
                case -4:
                    result = Resource.QUERY_NOT_FOUND;
                    break;
            }
            return result;
        }
    }
}
