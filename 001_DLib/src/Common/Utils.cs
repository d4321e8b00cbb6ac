using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using DLib.v2;
using DLib.v2.Filter;
using Logger;
using selmcrmi;
namespace DLib.Common
{
    /// <summary>
    /// Utility class with functions for object compression, row packing
    /// and filter condition evaluation
    /// </summary>
    public static class Utils
    {
        private const char anySequence = '*';
        private const char anyChar = '?';

        public static byte[] CompressObj<T>(T obj)
        {
            MemoryStream ms = new MemoryStream();
            GZipStream gzs = new GZipStream(ms, CompressionMode.Compress);
            BinaryFormatter serializer = new BinaryFormatter();
            serializer.Serialize(gzs, obj);
            // Close must come before ToArray, because closing the gzip stream writes the final
            // compressed block and footer. MemoryStream.ToArray still works after the gzip stream
            // has closed it.
            gzs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// The cast throws if the stored object is not a T, so the type argument must match the one
        /// given to CompressObj.
        /// </summary>
        public static T UncompressObj<T>(byte[] pObj)
        {
            MemoryStream ms = new MemoryStream(pObj);
            GZipStream gzs = new GZipStream(ms, CompressionMode.Decompress);
            BinaryFormatter serializer = new BinaryFormatter();
            return (T)serializer.Deserialize(gzs);
        }

        /// <summary>
        /// The layout is an Int32 row count followed by each row's data in order. UnpackRows reads
        /// exactly this sequence, so the two must change together.
        /// </summary>
        public static byte[] PackRows(List<DRow> rows)
        {
            MemoryStream ms = new MemoryStream();
            System.IO.BinaryWriter bw = new BinaryWriter(ms);

            bw.Write(rows.Count);
            foreach (DRow row in rows)
            {
                row.Data.Write(bw);
            }
            ms.Close();
            return ms.GetBuffer();
        }


        /// <summary>
        /// Each row comes from table.NewRow, so the table must have the column layout the rows were
        /// packed with. If the data ends before the count it declares, the reader throws
        /// EndOfStreamException.
        /// </summary>
        public static List<DRow> UnpackRows(byte[] data, DTable table)
        {
            MemoryStream ms = new MemoryStream(data);
            System.IO.BinaryReader br = new BinaryReader(ms);

            List<DRow> rows = new List<DRow>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                DRow row = table.NewRow();
                row.Data.Read(br);
                rows.Add(row);
            }

            return rows;
        }

        public static byte[] PackDataRows(List<DataRow> rows)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            bw.Write(rows.Count);
            foreach (DataRow row in rows)
            {
                row.Write(bw);
            }
            ms.Close();
            return ms.GetBuffer();
        }

        /// <summary>
        /// This reads the same count-then-rows layout that PackDataRows writes, with no table
        /// needed.
        /// </summary>
        public static List<DataRow> UnpackDataRows(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryReader br = new BinaryReader(ms);

            List<DataRow> rows = new List<DataRow>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                DataRow row = new DataRow();
                row.Read(br);
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// The result holds one entry per row, in the same order as the rows.
        /// </summary>
        public static List<DRowData> RowsToRowsData(List<DRow> rows)
        {
            List<DRowData> rowsData = new List<DRowData>(rows.Count);
            foreach (DRow row in rows)
            {
                rowsData.Add(row.Data);
            }

            return rowsData;
        }

        public static List<DRow> RowsDataToRows(List<DRowData> rowsData, DTable table)
        {
            // one row for each, past the cap of CreateNRows
            List<DRow> rows = new List<DRow>(rowsData.Count);
            for (int i = 0; i < rowsData.Count; i++)
            {
                rows.Add(new DRow(table, table.Info, table.NumFixedCols));
                rows[i].Data = rowsData[i];
            }

            return rows;
        }

        #region SearchPatternData

        /// <summary>
        /// This is the precomputed form of one string filter condition. It is built once, so the
        /// per-value quick and full evaluations don't repeat the conversion and lowercasing.
        /// </summary>
        public class SearchPatternData
        {
            public byte[] m_byteArray;
            public uint m_checkSum;
            public List<string> m_valuesInSetStrings;
            public List<byte[]> m_valuesInSetBytes;
            public List<uint> m_valuesInSetCheckSums;
            public FilteringConfig.FieldOperator m_fieldOp;
            public bool m_negation = false;
            public string m_stringVal = "";

            public SearchPatternData(FilterColumnData filterColumnData)
            {
                // The pattern is lowercased once here, and every later comparison works on this
                // lowercased form.
                m_stringVal = ByteConverter.ToString(filterColumnData.m_val).ToLowerInvariant();
                m_byteArray = ByteConverter.ToByteArray(m_stringVal);
                m_checkSum = 0;
                // The checksum is the sum of index times byte, so byte 0 never counts: bytes {5,
                // 7, 9} give 0*5 + 1*7 + 2*9 = 25. QuickStringEval compares it with the caller's
                // checksum, so both sides must use this formula on the same lowercased bytes.
                for (int i = 0; i < m_byteArray.Length; i++)
                {
                    m_checkSum += (uint)(i * m_byteArray[i]);
                }

                m_fieldOp = filterColumnData.m_fieldOperator;
                m_negation = filterColumnData.m_negation;

                // an in-set filter without values gets empty lists, which match nothing
                if (m_fieldOp == FilteringConfig.FieldOperator.fopINSET)
                {
                    m_valuesInSetStrings = new List<string>();
                    m_valuesInSetBytes = new List<byte[]>();
                    m_valuesInSetCheckSums = new List<uint>();

                    // Each set value is normalized and checksummed the same way as m_stringVal.
                    // The three lists stay index-aligned, and the quick and full evaluations rely
                    // on that.
                    foreach (byte[] currVal in filterColumnData.m_valList ?? new List<byte[]>())
                    {
                        string currString = ByteConverter.ToString(currVal).ToLowerInvariant();
                        byte[] currArray = ByteConverter.ToByteArray(currString);
                        m_valuesInSetStrings.Add(currString);
                        m_valuesInSetBytes.Add(currArray);
                        uint currCheckSum = 0;
                        for (int i = 0; i < currArray.Length; i++)
                        {
                            currCheckSum += (uint)(i * currArray[i]);
                        }
                        m_valuesInSetCheckSums.Add(currCheckSum);
                    }
                }
            }
            }

        #endregion

        #region Like
        /**
        * Like evaluates a string against a pattern. In the pattern you can specify '*'
        * for any number of characters, and '?' for exactly one character.
        */
        /// <summary>
        /// Like evaluates a string against a pattern. In the pattern you can specify '*'
        /// for any number of characters, and '?' for exactly one character.
        /// </summary>
        /// <param name="text">The input value.</param>
        /// <param name="pattern">The pattern of the input string.</param>
        /// <returns>True if the text matches the pattern, false otherwise.</returns>
        public static bool Like(string text, string pattern)
        {
            // Both sides are lowercased, so literal characters match regardless of case.
            text = text.ToLower(CultureInfo.InvariantCulture);
            pattern = pattern.ToLower(CultureInfo.InvariantCulture);

            int asteriskCount = 0;
            for (int i = 0; i < pattern.Length; i++)
            {
                if (anySequence == pattern[i])
                {
                    asteriskCount++;
                }
            }

            int crtTextIndex = 0;
            int crtPatternIndex = 0;
            // This counts the non-asterisk characters left in the pattern. It is the least text
            // the rest of the pattern can consume, and it bounds how far an asterisk may skip. For
            // "a*c" it is 2.
            int patternFixedCount = pattern.Length - asteriskCount;

            return LikeR(ref text, ref pattern, crtTextIndex, crtPatternIndex, patternFixedCount);
        }

        /// <summary>
        /// Literal and '?' characters are matched until the first '*'. Then every position where
        /// the '*' could stop is tried by recursing on the rest of the pattern.
        /// </summary>
        private static bool LikeR(ref string text, ref string pattern, int crtTextIndex, int crtPatternIndex, int patternFixedCount)
        {
            while ((crtTextIndex < text.Length) && (crtPatternIndex < pattern.Length) && (pattern[crtPatternIndex] != anySequence))
            {
                if ((pattern[crtPatternIndex] == anyChar) || (pattern[crtPatternIndex] == text[crtTextIndex]))
                {
                    crtPatternIndex++;
                    crtTextIndex++;
                    patternFixedCount--;
                }
                else
                {
                    return false;
                }
            }

            if (crtPatternIndex < pattern.Length) //we have an asterisk
            {
                // If the text is used up at an asterisk, it matches only when every remaining
                // pattern character is also an asterisk.
                if (crtTextIndex == text.Length)
                {
                    return (0 == patternFixedCount);
                }
                //else we try to match the remaining part with the text
                crtPatternIndex++;
                // Offsets are tried only while enough text remains for the fixed characters. For
                // text "abc" and pattern "a*c": after 'a' the count is 1, offsets 1 and 2 are
                // tried, and offset 2 matches 'c'.
                while (patternFixedCount <= text.Length - crtTextIndex)
                {
                    //we try to match all of indexes
                    bool recursiveMatchSuccess = LikeR(ref text, ref pattern, crtTextIndex++, crtPatternIndex, patternFixedCount);
                    if (recursiveMatchSuccess)
                    {
                        return true;
                    }
                }
                return false;
            }
            // The pattern has run out, so only a fully consumed text matches.
            return (crtTextIndex == text.Length);
        }
        #endregion

        /// <summary>
        /// Checks whether value lies within the range [min, max].
        /// </summary>
        internal static bool ValueInRange(int value, int min, int max)
        {
            // Clamping leaves the value unchanged only when min <= value <= max. If min > max the
            // clamp always yields max, so only value == max passes.
            return value == Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Creates a list with count rows, based on given parameters.
        /// </summary>
        public static List<DRow> CreateNRows(int count, DTable table, DTableInfo tableInfo, int numFixedCols)
        {
            // The count is clamped to 0..10000. A negative count gives an empty list, and larger
            // requests are cut to 10000 rows.
            count = Math.Min(count, 10000);
            count = Math.Max(count, 0);
            List<DRow> rows = new List<DRow>(count);
            for (int i = 0; i < count; i++)
            {
                rows.Add(new DRow(table, tableInfo, numFixedCols));
            }

            return rows;
        }

        #region EvaluationFunctions

        /// <summary>
        /// This adds the values that contain val, ignoring case. A true result only reports a
        /// string type, not that anything matched. resultKeys.Add throws on a key already present,
        /// so resultKeys must not yet hold keys from values.
        /// </summary>
        public static bool ContainsFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode,
            ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (TypeCode.String != crtTypeCode)
            {
                return false;
            }

            string str1 = ByteConverter.ToString(val);
            foreach (KeyValuePair<uint, byte[]> pair in values)
            {
                string crtStr = ByteConverter.ToString(pair.Value);
                crtStr = crtStr.ToLower(CultureInfo.InvariantCulture);
                str1 = str1.ToLower(CultureInfo.InvariantCulture);
                if (crtStr.Contains(str1))
                {
                    resultKeys.Add(pair.Key, pair.Value);
                }
            }

            return true;
        }

        public static bool Contains(byte[] subStr, byte[] str, TypeCode crtTypeCode)
        {
            if (TypeCode.String != crtTypeCode)
            {
                return false;
            }

            string subString = ByteConverter.ToString(subStr);
            string str1 = ByteConverter.ToString(str);
            subString = subString.ToLower(CultureInfo.InvariantCulture);
            str1 = str1.ToLower(CultureInfo.InvariantCulture);
            return str1.Contains(subString);
        }

        /// <summary>
        /// This selects values strictly less than val. An unsupported type returns false and leaves
        /// resultKeys untouched.
        /// </summary>
        public static bool LessThanFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode,
            ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (!TypeUtils.TypeSupported(crtTypeCode))
            {
                return false;
            }

            foreach (KeyValuePair<uint, byte[]> pair in values)
            {
                if (ByteConverter.LessThan(pair.Value, val, crtTypeCode))
                {
                    resultKeys.Add(pair.Key, pair.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// This mirrors LessThanFromList, selecting values strictly greater than val.
        /// </summary>
        public static bool GreaterThanFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode,
            ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (!TypeUtils.TypeSupported(crtTypeCode))
            {
                return false;
            }

            foreach (KeyValuePair<uint, byte[]> pair in values)
            {
                if (ByteConverter.GreaterThan(pair.Value, val, crtTypeCode))
                {
                    resultKeys.Add(pair.Key, pair.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Evaluates which values are "Like" a pattern.
        /// </summary>
        /// <param name="val">The pattern byte array, which is transformed into a string for evaluation.</param>
        /// <param name="values">The strings that need "Like" evaluation (..values LIKE val ..).</param>
        /// <param name="crtTypeCode">The type code of the values.</param>
        /// <param name="resultKeys">"Like" evaluation results after storing the keys of the succesefully evaluated values.</param>
        /// <returns>Var bool type, true if the TypeCode is string, false otherwise.</returns>
        public static bool LikeFromList(byte[] val, SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode,
           ref SortedDictionary<uint, byte[]> resultKeys)
        {
            if (TypeCode.String != crtTypeCode)
            {
                return false;
            }

            string crtValPatern = ByteConverter.ToString(val);
            foreach (KeyValuePair<uint, byte[]> pair in values)
            {
                /** extract string value **/
                if (Like(ByteConverter.ToString(pair.Value), crtValPatern))
                {
                    resultKeys.Add(pair.Key, pair.Value);
                }
            }

            return true;
        }

        public static bool ValueInSetFromList(List<byte[]> valList, SortedDictionary<byte[], uint> revValuesPrm, 
            SortedDictionary<uint, byte[]> values, TypeCode crtTypeCode, ref SortedDictionary<uint, byte[]> resultKeys)
        {
            // Unlike the other FromList functions, false here also covers a missing or empty list,
            // after a logged warning.
            if ((null == valList) || (0 == valList.Count))
            {
                LANDETROLog.LogWarning("No values list for ValuesInSet operator.");
                return false;
            }

            SortedDictionary<byte[], uint> revValues;
            // Building the reverse map takes a pass over all values, so callers can pass a
            // prebuilt one. A prebuilt map must come from the same values, with the comparer
            // matching the type code.
            if (null == revValuesPrm)
            {
                // String values get ByteArrayStringComparer and other types get ByteArrayComparer.
                // Values that compare equal under the chosen comparer collapse to one entry.
                revValues = new SortedDictionary<byte[], uint>((TypeCode.String == crtTypeCode) ?
                    (IComparer<byte[]>)new ByteArrayStringComparer() : (IComparer<byte[]>)new ByteArrayComparer());

                foreach (KeyValuePair<uint, byte[]> pair in values)
                {
                    /** ATTENTION: actually it is possible to have the same value, so
                        *  revValues.Count <= values.Count
                        *  we chose, in this case, to have the key of the firstly added value. **/
                    if (!revValues.ContainsKey(pair.Value))
                    {
                        revValues.Add(pair.Value, pair.Key);
                    }
                }
            }
            else
            {
                revValues = revValuesPrm;
            }

            /** go through valList elements and select the ones that belong to values  **/
            foreach (byte[] crtVal in valList)
            {
                uint crtKey;
                // Entries of valList that are absent from values are skipped silently.
                if (revValues.TryGetValue(crtVal, out crtKey))
                {
                    // a value repeated in the list maps to the key it already has
                    resultKeys[crtKey] = crtVal;
                }
            }

            return true;
        }

        /// <summary>
        /// Equality is decided from length, checksum and the stored first bytes. The result is Yes
        /// only when the zero-padded pattern fits inside crtFirstBytes and matches all of them. A
        /// match on a pattern at least as long as the prefix proves only the prefix, so it gives
        /// Uncertain.
        /// </summary>
        private static QuickEvalResult EqualQuickEval(byte[] patternByteArray,
            uint patternCheckSum, uint crtLen, uint crtCheckSum, byte[] crtFirstBytes)
        {
            // A different length or checksum rules out equality at once. Equal checksums prove
            // nothing alone, since different strings can share one.
            if (patternByteArray.Length != crtLen)
            {
                return QuickEvalResult.No;
            }
            if (patternCheckSum != crtCheckSum)
            {
                return QuickEvalResult.No;
            }

            int maxLen = crtFirstBytes.Length;
            byte[] crtByteArray;

            bool tempCopy = false;
            // A shorter pattern is zero-padded to the prefix length, so a match also requires the
            // stored bytes past the pattern's end to be zero.
            if (patternByteArray.Length < maxLen)
            {
                crtByteArray = new byte[maxLen];
                int i = 0;
                while (i < patternByteArray.Length)
                {
                    crtByteArray[i] = patternByteArray[i++];
                }
                while (i < maxLen)
                {
                    crtByteArray[i++] = 0;
                }
                tempCopy = true;
            }
            else
            {
                crtByteArray = patternByteArray;
            }

            for (int i = 0; i < maxLen; i++)
            {
                if (crtFirstBytes[i] != crtByteArray[i])
                {
                    return QuickEvalResult.No;
                }
            }

            if (tempCopy)
            {
                return QuickEvalResult.Yes;
            }
            return QuickEvalResult.Uncertain;
        }

        #region valuesInSet evaluations

        /// <summary>
        /// Provides a fast comparison evaluation for the searchPatternData and string characteristics.
        /// The resulting information is enough to decide for a "candidate" or not, without any other
        /// complex verification, or tells that a full evaluation is needed.
        /// </summary>
        /// <param name="patternData">The search patterns needing matching evaluations after the fast access operation.</param>
        /// <param name="crtLen">The current length of the string.</param>
        /// <param name="crtCheckSum">The current check sum.</param>
        /// <param name="crtFirstBytes">The first bytes sequence as check sequence.</param>
        /// <param name="valuesForFullCheck">The set values that still need a full check against the string.</param>
        /// <returns>Yes or No if the fast evaluation decides, Uncertain if further evaluation is required.</returns>
        internal static QuickEvalResult QuickStringEval(SearchPatternData patternData,
            uint crtLen, uint crtCheckSum, byte[] crtFirstBytes, out System.Collections.BitArray valuesForFullCheck)
        {
            valuesForFullCheck = null;
            // optimization for quick evaluation of string comparisons
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopEQ)
            {
                return EqualQuickEval(patternData.m_byteArray, patternData.m_checkSum, crtLen, crtCheckSum, crtFirstBytes);
            }

            // The result is Yes as soon as one set value is certainly equal. Otherwise the bits
            // mark the set values still Uncertain, so the full evaluation checks only those. An
            // empty set gives No.
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopINSET)
            {
                valuesForFullCheck = new System.Collections.BitArray(patternData.m_valuesInSetBytes.Count);
                valuesForFullCheck.SetAll(false);
                QuickEvalResult result = QuickEvalResult.No;
                for (int i = 0; i < patternData.m_valuesInSetCheckSums.Count; i++)
                {
                    QuickEvalResult crtEval = EqualQuickEval(patternData.m_valuesInSetBytes[i],
                        patternData.m_valuesInSetCheckSums[i], crtLen, crtCheckSum, crtFirstBytes);
                    if (crtEval == QuickEvalResult.Yes)
                    {
                        return crtEval;
                    }
                    else if (crtEval == QuickEvalResult.Uncertain)
                    {
                        valuesForFullCheck.Set(i, true);
                        result = QuickEvalResult.Uncertain;
                    }
                }
                return result;
            }

            /** extract string value from crtFirstBytes **/
            string crtFirst = ByteConverter.ToString(crtFirstBytes).ToLowerInvariant();
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopCONTAINS)
            {
                /** a pattern longer than the whole string cannot be contained in it **/
                if (patternData.m_byteArray.Length > crtLen)
                {
                    return QuickEvalResult.No;
                }
                return QuickEvalResult.Uncertain;
            }

            if ((patternData.m_fieldOp == FilteringConfig.FieldOperator.fopLESS) || (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopGREATER))
            {
                // Example: with pattern "abd" and prefix "abc", the pattern sorts after the prefix
                // and does not start with it. Every value with that prefix is therefore less than
                // the pattern, and fopLESS gives Yes.
                int compRes = string.Compare(patternData.m_stringVal, crtFirst, true);
                // a pattern that starts with the whole prefix leaves the rest of the string undecided
                if ((compRes == 0) || patternData.m_stringVal.StartsWith(crtFirst, StringComparison.OrdinalIgnoreCase))
                {
                    return QuickEvalResult.Uncertain;
                }
                if (((compRes > 0) && (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopLESS)) ||
                    ((compRes < 0) && (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopGREATER)))
                {
                    return QuickEvalResult.Yes;
                }
                return QuickEvalResult.No;
            }

            // LIKE is an expensive operation, we do a preliminary rough analysis of the prefix
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopLIKE)
            {
                int iter = 0;
                // Only positions covered by both the prefix and the pattern can be checked here.
                while ((iter < crtFirst.Length) && (iter < patternData.m_stringVal.Length))
                {
                    // the '*' sign is found indicating a valid LIKE result, depending
                    // on this being the last charachter, or not
                    if (patternData.m_stringVal[iter] == anySequence)
                    {
                        // A trailing '*' accepts any rest of the string once the prefix has
                        // matched, so the answer is final.
                        if ((patternData.m_stringVal.Length - 1) == iter)
                        {
                            return QuickEvalResult.Yes;
                        }
                        return QuickEvalResult.Uncertain;
                    }
                    else if (patternData.m_stringVal[iter] != anyChar)
                    {
                        // A literal mismatch inside the prefix cannot be repaired by later
                        // characters.
                        if (patternData.m_stringVal[iter] != crtFirst[iter])
                        {
                            return QuickEvalResult.No;
                        }
                    }
                    iter++;
                }

                // the whole string fits in this case, once the whole pattern was compared
                if ((patternData.m_byteArray.Length == crtLen) && (iter == patternData.m_stringVal.Length))
                {
                    return QuickEvalResult.Yes;
                }
                // otherwise a matching prefix does not mean that the whole string satisfies the constraint -> 
                // further check needed
            }

            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopINSET)
            {
                return QuickEvalResult.Uncertain;
            }

            // worst case, further evaluation
            return QuickEvalResult.Uncertain;
        }

        /// <summary>
        /// Evaluates single string using the searchPatternData possible variations, for bool return type.
        /// This method is the full version of the QuickStringEval and is making a full comparison of the values given.
        /// </summary>
        /// <param name="patternData">The search patterns needing string evaluation.</param>
        /// <param name="value">The string to be evaluated after the search patterns.</param>
        /// <param name="valuesForFullCheck">The set values to check fully; null checks all of them.</param>
        /// <returns>True if the value satisfies the condition, false otherwise.</returns>
        internal static bool EvaluateStringCondition(SearchPatternData patternData, string value,
            System.Collections.BitArray valuesForFullCheck)
        {
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopEQ)
            {
                return (0 == string.Compare(patternData.m_stringVal, value, StringComparison.InvariantCultureIgnoreCase));
            }
            if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopCONTAINS)
            {
                return (-1 != value.IndexOf(patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase));
            }
            else if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopLIKE)
            {
                return Like(value, patternData.m_stringVal);
            }
            else if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopLESS)
            {
                // The order is value against pattern: fopLESS holds when the value sorts before
                // the pattern.
                return (string.Compare(value, patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase) < 0);
            }
            else if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopGREATER)
            {
                return (string.Compare(value, patternData.m_stringVal, StringComparison.InvariantCultureIgnoreCase) > 0);
            }
            else if (patternData.m_fieldOp == FilteringConfig.FieldOperator.fopINSET)
            {
                // Null means no quick pass narrowed the set, so every set value is checked.
                if (null == valuesForFullCheck)
                {
                    valuesForFullCheck = new System.Collections.BitArray(patternData.m_valuesInSetCheckSums.Count);
                    valuesForFullCheck.SetAll(true);
                }

                for (int i = 0; i < patternData.m_valuesInSetStrings.Count; i++)
                {
                    // we evaluate full for all possible candidates (in-depth search inside ValuesInSet array)
                    if (valuesForFullCheck.Get(i))
                    {
                        if (0 == string.Compare(patternData.m_valuesInSetStrings[i], value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            return false;
        }
        #endregion // valuesInSet evaluations

        /// <summary>
        /// Evaluates an expression represented by pattern [OP] value, using the
        /// specified FieldOperator fieldOperator.
        /// </summary>
        /// <param name="pattern">The reference value.</param> 
        /// <param name="patternList">The values for the in-set operator.</param> 
        /// <param name="value">The value that is going to be compared to the reference one.</param> 
        /// <param name="fieldOperator">The field operator that provides the type of comparison.</param> 
        /// <param name="crtTypeCode">The type code of the evaluated parameters.</param> 
        /// <returns>True if the pattern [OP] value evaluation results in TRUE, false otherwise</returns>
        internal static bool EvaluateCondition(byte[] pattern, List<byte[]> patternList, byte[] value,
            FilteringConfig.FieldOperator fieldOperator, TypeCode crtTypeCode, ByteArrayComparer byteArrayComparer)
        {
            if (fieldOperator == FilteringConfig.FieldOperator.fopEQ)
            {
                // Dates are compared field by field down to the millisecond. Ticks below one
                // millisecond and the DateTime kind therefore never affect equality.
                if (TypeCode.DateTime == crtTypeCode)
                {
                    DateTime valValue = ByteConverter.ToDateTime(value);
                    DateTime valPattern = ByteConverter.ToDateTime(pattern);
                    if ((valValue.Year != valPattern.Year) || (valValue.Month != valPattern.Month) ||
                        (valValue.Day != valPattern.Day) || (valValue.Hour != valPattern.Hour) ||
                        (valValue.Minute != valPattern.Minute) || (valValue.Second != valPattern.Second) ||
                        (valValue.Millisecond != valPattern.Millisecond))
                    {
                        return false;
                    }
                    return true;
                }
                return (0 == byteArrayComparer.Compare(pattern, value));
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.fopLESS)
            {
                return ByteConverter.LessThan(value, pattern, crtTypeCode);
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.fopGREATER)
            {
                return ByteConverter.GreaterThan(value, pattern, crtTypeCode);
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.LESS_THAN_OR_EQUAL)
            {
                // Less-or-equal is evaluated as "not greater", so it always follows
                // ByteConverter.GreaterThan.
                return !ByteConverter.GreaterThan(value, pattern, crtTypeCode);
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.fopCONTAINS)
            {
                // The argument order means this is true when value contains pattern.
                return Contains(pattern, value, crtTypeCode);
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.fopLIKE)
            {
                if (TypeCode.String != crtTypeCode)
                {
                    return false;
                }
                return Like(ByteConverter.ToString(value), ByteConverter.ToString(pattern));
            }
            else if (fieldOperator == FilteringConfig.FieldOperator.fopINSET)
            {
                // An in-set condition with no values matches nothing.
                if ((null == patternList) || (0 == patternList.Count))
                {
                    return false;
                }

                foreach (byte[] crtByte in patternList)
                {
                    if (0 == byteArrayComparer.Compare(crtByte, value))
                    {
                        return true;
                    }
                }
            }
            // Operators without a branch, and in-set conditions with no equal value, end here as
            // false.
            return false;
        }

        #endregion // EvaluationFunctions

        /// <summary>
        /// Codes without a case map to an empty string.
        /// </summary>
        internal static string ErrorCodeToString(int errorCode)
        {
            string str = "";
            switch (errorCode)
            {
                case DLib.v2.Const.QUERY_COMPILE_SUCCESS:
                    str = DLib.Resource.QUERY_COMPILE_SUCCESS;
                    break;
                case DLib.v2.Const.QUERY_EXECUTION_IN_PROGRESS:
                    str = DLib.Resource.QUERY_EXECUTION_IN_PROGRESS;
                    break;
                case DLib.v2.Const.PROGRESS_OBJECT_NOT_INITIALIZED:
                    str = DLib.Resource.PROGRESS_OBJECT_NOT_INITIALIZED;
                    break;
                case DLib.v2.Const.QUERY_ON_ANONYMIZED_FIELD:
                    str = DLib.Resource.QUERY_ON_ANONYMIZED_FIELD;
                    break;
                case DLib.v2.Const.QUERY_INVALID_INPUT_VALUE:
                    str = DLib.Resource.QUERY_INVALID_INPUT_VALUE;
                    break;
                case DLib.v2.Const.QUERY_WITH_SORT_ON_EMPTY:
                    str = DLib.Resource.QUERY_WITH_SORT_ON_EMPTY;
                    break;
                case DLib.v2.Const.QUERY_WITH_SORT_ON_FLAT:
                    str = DLib.Resource.QUERY_WITH_SORT_ON_FLAT;
                    break;
                case DLib.v2.Const.QUERY_WITH_NO_TABLE:
                    str = DLib.Resource.QUERY_WITH_NO_TABLE;
                    break;
                case DLib.v2.Const.QUERY_NO_COLUMNS_FOR_ANY_SEARCH:
                    str = DLib.Resource.QUERY_NO_COLUMNS_FOR_ANY_SEARCH;
                    break;
                case DLib.v2.Const.QUERY_VALUES_IN_SET_NOT_SUPPORTED:
                    str = DLib.Resource.QUERY_VALUES_IN_SET_NOT_SUPPORTED;
                    break;
                case DLib.v2.Const.QUERY_INTERNAL_FORMAT_ERROR:
                    str = DLib.Resource.QUERY_INTERNAL_FORMAT_ERROR;
                    break;
                case DLib.v2.Const.QUERY_EXECUTION_FAILED:
                    str = DLib.Resource.QUERY_EXECUTION_FAILED;
                    break;
                case DLib.v2.Const.QUERY_NOT_FOUND:
                    str = DLib.Resource.QUERY_NOT_FOUND;
                    break;
            }
            return str;
        }

        /// <summary>
        /// Yes and No are final answers from the quick pass. Uncertain means
        /// EvaluateStringCondition must decide.
        /// </summary>
        internal enum QuickEvalResult
        {
            Yes,
            No,
            Uncertain
        };
    }
}
