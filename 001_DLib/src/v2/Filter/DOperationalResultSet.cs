/*
 * Holds one intermediate query result for a table and combines results with And, Or and Not. The
 * result is either null, a key list (a SortedDictionary of value keys from column m_colNo, as the
 * column data filters produce), or a BitFieldEx with one bit per row. Every combining or saving
 * step first calls ToOperational, which turns a key list into a bitfield by reading each key's
 * record positions from the table's index file. The row count is cached in m_cachedCount, where -1
 * means not yet known. Bitfields can be written out as a linear stream or an index3 stream, or
 * turned into index keys for sorting.
 */
using System.Collections.Generic;
using DLib.Common;
using DLib.v2.Column;
using selmcrmi;

namespace DLib.v2.Filter
{
    public class DOperationalResultSet
    {
        /// <summary>
        /// Largest number of record positions read from the index file in one GetRecordsForKey
        /// call, so one large key is read in batches.
        /// </summary>
        private const int maxLongArrayLength = 4194304;
        /// <summary>
        /// Null, a SortedDictionary&lt;uint, byte[]&gt; of value keys for column m_colNo, or a
        /// BitFieldEx of rows; each member branches on which of these it holds.
        /// </summary>
        private object m_data;
        private DTable m_table;
        /// <summary>
        /// Number of matching rows, or -1 when it has not been computed or the data changed.
        /// </summary>
        private long m_cachedCount;
        /// <summary>
        /// Column the key list belongs to. It becomes -32768 once results from different columns
        /// are combined, and then key-list counting and conversion refuse to run.
        /// </summary>
        private int m_colNo;
        
        public DOperationalResultSet(DTable table, int colNo)
        {
            m_table = table;
            m_data = null;
            m_colNo = colNo;
            m_cachedCount = -1;
        }

        public DOperationalResultSet(DTable table, int colNo, SortedDictionary<uint, byte[]> resultKeys)
        {
            m_table = table;
            m_data = resultKeys;
            m_colNo = colNo;
            m_cachedCount = -1;
        }

        /// <summary>
        /// The bitfield already knows its count, so it is cached at once.
        /// </summary>
        internal DOperationalResultSet(DTable table, int colNo, BitFieldEx idsBitField)
        {
            m_table = table;
            m_data = idsBitField;
            m_colNo = colNo;
            m_cachedCount = idsBitField.Count;
        }

        /// <summary>
        /// Copies the data reference rather than the data, so both instances point at the same key
        /// list or bitfield object.
        /// </summary>
        public DOperationalResultSet(DOperationalResultSet other)
        {
            m_data = other.m_data;
            m_table = other.m_table;
            m_cachedCount = other.m_cachedCount;
            m_colNo = other.m_colNo;
        }

        public DTable Table
        {
            get { return m_table; }
        }

        /// <summary>
        /// Leaves the set empty. And, Or, Not and ToOperational treat null data as nothing to do,
        /// and conversion failures call this.
        /// </summary>
        public void Reset()
        {
            m_data = null;
            m_cachedCount = -1;
        }

        /// <summary>
        /// Returns the current bitfield data (if available) for this operational query
        /// </summary>
        internal BitFieldEx GetBitFieldData()
        {
            if (m_data != null)
            {
                if (m_data is BitFieldEx)
                    return m_data as BitFieldEx;
                else if (m_data is SortedDictionary<uint, byte[]>)
                {
                    // transform to bitfield
                    DOperationalResultSet set = new DOperationalResultSet(this);
                    // The conversion runs on a copy, so the copy's m_data is replaced by the
                    // bitfield and this instance keeps its key list.
                    DQueryProgressNode resultNode = new DQueryProgressNode(DQueryOperationType.KeyListToBitField, 1);
                    set.ToOperational(resultNode);
                    if (set.m_data != null && set.m_data is BitFieldEx)
                        return set.m_data as BitFieldEx;
                } 
                
            }
            return null;
        }

        public bool IsSmallBitField
        {
            get { return m_data is BitFieldEx && (m_data as BitFieldEx).IsRare; }
        }

        public bool IsBitField
        {
            get { return m_data is BitFieldEx; }
        }

        /// <summary>
        /// Performs evaluation of the specified filter lines on a bitfield with a small number of 
        /// ids which is the current data of this DResult.
        /// </summary>
        /// <param name="filterLines">List of filter lines which need to be applied in order to get 
        /// the final result.</param>
        internal BitFieldEx EvaluateSmallCollection(List<FilteringConfig.FilterLine> filterLines,
            DTable table)
        {
            // Only a bitfield that reports IsRare is evaluated line by line; a key list or a dense
            // bitfield yields null with a warning.
            if (IsSmallBitField)
            {
                return (m_data as BitFieldEx).EvaluateSmallCollection(filterLines, table);
            }

            LANDETROLog.LogWarning("BitFieldEx evaluation should only be applied to small id sets.");
            return null;
        }

        public void ToCompactBitField(DQueryProgressNode expressionProgressInfo)
        {
            // A key list is converted first, because only a bitfield can be compacted.
            ToOperational(expressionProgressInfo);
            if (m_data is BitFieldEx)
                (m_data as BitFieldEx).Compact();
        }

        public long Count
        {
            get
            {
                // A cached value wins, so the count is computed at most once until an operation
                // sets it back to -1.
                if (m_cachedCount != -1)
                    return m_cachedCount;

                if (m_data is BitFieldEx)
                    ComputeCachedCountFromBitField();
                
                if (m_data is SortedDictionary<uint, byte[]>)
                {
                    // A key list can be counted only while it belongs to one valid column;
                    // mixed-column results report -1.
                    if (m_colNo != -32768 &&
                        m_colNo >= 0 && m_colNo < m_table.Columns.Count)
                    {
                        // Flat columns only produce bitfield results, so a key list here is
                        // reported as an error with count -1.
                        if (m_table.Info.Columns[m_colNo].IsFlat)
                        {
                            LANDETROLog.LogError("Flat column queries cannot have key lists results, only bitfield.");
                            return -1;
                        }
                        else
                        {
                            bool resultContainsNull;
                            ComputeCachedCountFromKeyList(out resultContainsNull);
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                return m_cachedCount;
            }
        }

        public void And(DOperationalResultSet rs, DQueryProgressNode expressionProgressInfo)
        {
            // If either side is empty, this set is left unchanged and rs is not converted.
            if (m_data == null)
                return;
            if (rs.m_data == null)
                return;

            // Progress node for converting this side: its second argument is 1000000 when a key
            // list must be converted and 1 when the data is already a bitfield.
            DQueryProgressNode ToOperationalProgressInfo = new DQueryProgressNode(DQueryOperationType.KeyListToBitField,
              (m_data is SortedDictionary<uint, byte[]>) ? 1000000 : 1, expressionProgressInfo);

            DQueryProgressNode rsToOperationalProgressInfo = new DQueryProgressNode(DQueryOperationType.KeyListToBitField,
                (rs.m_data is SortedDictionary<uint, byte[]>) ? 1000000 : 1, expressionProgressInfo);

            DQueryProgressNode andOperationProgressInfo = new DQueryProgressNode(DQueryOperationType.BitFieldAnd,
                100000, expressionProgressInfo);

            expressionProgressInfo.Start();
            ToOperational(ToOperationalProgressInfo);
            // Both operands are converted in place, so rs also holds a bitfield after this call.
            rs.ToOperational(rsToOperationalProgressInfo);

            // A conversion that failed has called Reset, leaving null data; the operation stops
            // there.
            if (m_data == null)
                return;
            if (rs.m_data == null)
                return;

            andOperationProgressInfo.Start();
            (m_data as BitFieldEx).And(rs.m_data as BitFieldEx);
            andOperationProgressInfo.Stop();

            expressionProgressInfo.Stop();

            // The intersection changes the row count, so it must be computed again on the next
            // read of Count.
            m_cachedCount = -1;

            // After combining two columns the key-list meaning of m_colNo no longer holds, so it
            // is marked with -32768.
            if (m_colNo != rs.m_colNo)
                m_colNo = -32768;
        }

        public void Or(DOperationalResultSet rs, DQueryProgressNode expressionProgressInfo)
        {
            // Same flow as And: both sides are converted to bitfields in place, then this bitfield
            // receives the union.
            if (m_data == null)
                return;

            if (rs.m_data == null)
                return;

            DQueryProgressNode ToOperationalProgressInfo = new DQueryProgressNode(DQueryOperationType.KeyListToBitField,
                (m_data is SortedDictionary<uint, byte[]>) ? 1000000 : 1, expressionProgressInfo);
            
            DQueryProgressNode rsToOperationalProgressInfo = new DQueryProgressNode(DQueryOperationType.KeyListToBitField,
                (rs.m_data is SortedDictionary<uint, byte[]>) ? 1000000 : 1, expressionProgressInfo);

            DQueryProgressNode orOperationProgressInfo = new DQueryProgressNode(DQueryOperationType.BitFieldOr,
                100000, expressionProgressInfo);

            expressionProgressInfo.Start();
            ToOperational(ToOperationalProgressInfo);
            rs.ToOperational(rsToOperationalProgressInfo);

            if (m_data == null)
                return;
            if (rs.m_data == null)
                return;

            orOperationProgressInfo.Start();
            (m_data as BitFieldEx).Or(rs.m_data as BitFieldEx);
            orOperationProgressInfo.Stop();

            expressionProgressInfo.Stop();

            // A union changes the count, so it is cleared for recomputation.
            m_cachedCount = -1;

            if (m_colNo != rs.m_colNo)
                m_colNo = -32768;
        }

        public void Not(DQueryProgressNode expressionProgressInfo)
        {
            if (m_data == null)
                return;

            DQueryProgressNode ToOperationalProgressInfo = new DQueryProgressNode(DQueryOperationType.KeyListToBitField,
                (m_data is SortedDictionary<uint, byte[]>) ? 1000000 : 1, expressionProgressInfo);

            DQueryProgressNode negOperationProgressInfo = new DQueryProgressNode(DQueryOperationType.BitFieldNegation,
                100000, expressionProgressInfo);

            expressionProgressInfo.Start();
            ToOperational(ToOperationalProgressInfo);

            // A failed conversion leaves null data, and negation is skipped.
            if (m_data == null)
                return;

            negOperationProgressInfo.Start();
            (m_data as BitFieldEx).Not();
            negOperationProgressInfo.Stop();

            expressionProgressInfo.Stop();

            // Negation flips every bit, so a known count turns into Length minus the old count;
            // for example Length 100 with 30 set bits gives 70.
            if (m_cachedCount != -1)
            {
                m_cachedCount = (m_data as BitFieldEx).Length - m_cachedCount;
            }
        }

        internal void ToOperational(DQueryProgressNode expressionProgressInfo)
        {
            expressionProgressInfo.Start();

            if (m_data is SortedDictionary<uint, byte[]>)
            {
                // Conversion needs a single valid column, because keys are turned into index keys
                // as column times KEY_MULTIPLIER plus the value key.
                if (m_colNo != -32768 &&
                    m_colNo >= 0 && m_colNo < m_table.Columns.Count)
                {
                    if (m_table.Info.Columns[m_colNo].IsFlat)
                    {
                        LANDETROLog.LogError("Flat column queries cannot have key lists results, only bitfield.");
                        expressionProgressInfo.Stop();

                        return;
                    }

                    // Total rows sets the bitfield size and the threshold for choosing the
                    // complement.
                    long totalRecords = m_table.RowCount;

                    SortedDictionary<uint, byte[]> resultKeys = null;
                    bool resultContainsNull;
                    // Computes m_cachedCount for the key list and reports whether the null key is
                    // part of it.
                    ComputeCachedCountFromKeyList(out resultContainsNull);


                    // we will complement the key list if it is dynamic and contains null
                    //   -> because will have to enumereate all records
                    // we will also complement if not dynamic but contains most of the
                    //   records (i.e. more than 50%)
                    bool complement = (resultContainsNull ||
                        !m_table.Info.Columns[m_colNo].Dynamic && m_cachedCount > (totalRecords / 2));


                    if (complement)
                    {
                        // The complement holds the column's value keys that are not in the key
                        // list; on a dynamic column it also gets the null key unless the list has
                        // it.
                        m_table.Columns[m_colNo].GetComplementKeys(m_data as SortedDictionary<uint, byte[]>,
                            out resultKeys);
                    }
                    else
                    {
                        resultKeys = (m_data as SortedDictionary<uint, byte[]>);
                    }

                    // will get the records for all of those keys
                    {
                        // Number of record positions expected to be read, used only as the
                        // denominator for progress.
                        long recordsToGetCount = complement ? (totalRecords - m_cachedCount) : m_cachedCount;
                        long fetchedRecords = 0;
                        // The second argument sets the starting value of every bit: all set when
                        // complementing, so reading the excluded keys clears bits.
                        BitFieldEx resultField = new BitFieldEx(totalRecords, complement);

                        long pseudoRowSize = m_table.PseudoRowSize;
                        long countedRecords = 0;

                        // When nothing has to be read, the bitfield keeps its starting bits.
                        if (recordsToGetCount > 0)
                        {
                            Index3File index3Model = m_table.IndexFile;
                            // Index file reads for all keys are done under one lock on the index
                            // file object.
                            lock (index3Model)
                            {


                                foreach (KeyValuePair<uint, byte[]> keyValue in resultKeys)
                                {
                                    long count;
                                    if (!m_table.IndexFile.GetRecordsCountForKey((uint)m_colNo * Const.KEY_MULTIPLIER + keyValue.Key,
                                            out count))
                                    {
                                        LANDETROLog.LogError("Cannot get record count for key {0}, on column {1}, table {2}.",
                                            keyValue.Key, m_colNo, m_table.Name);
                                        // Any failed index read drops the whole result rather than
                                        // keeping a partial bitfield.
                                        Reset();
                                        return;
                                    }

                                    // chop it to pieces
                                    for (long startPos = 0; startPos < count; )
                                    {
                                        // Example: a key with 10000000 records is read as 4194304,
                                        // 4194304 and then 1611392 records.
                                        long endPos = System.Math.Min(startPos + maxLongArrayLength, count);

                                        List<long> records;
                                        if (!m_table.IndexFile.GetRecordsForKey((uint)m_colNo * Const.KEY_MULTIPLIER + keyValue.Key,
                                            startPos, endPos - startPos, out records))
                                        {
                                            LANDETROLog.LogError("Cannot get records for key {0}, on column {1}, table {2}.",
                                                keyValue.Key, m_colNo, m_table.Name);
                                            Reset();
                                            return;
                                        }

                                        // set to 1 (true) or 0 (complement) in the bitfield
                                        foreach (long index in records)
                                        {
                                            // Index entries store row id times PseudoRowSize, so
                                            // dividing gives the bit number; with PseudoRowSize 8,
                                            // position 80 sets bit 10. Bits are set for matching
                                            // keys and cleared for complement keys.
                                            resultField.Set(index / pseudoRowSize, !complement);
                                        }

                                        fetchedRecords += endPos - startPos;

                                        string progressInfo = "Fetched " + fetchedRecords.ToString() +
                                            " from " + recordsToGetCount.ToString() + " rec IDs so far. ";
                                        expressionProgressInfo.SetProgress(fetchedRecords / 
                                            (double)recordsToGetCount, progressInfo);

                                        startPos = endPos;
                                    }

                                    countedRecords += count;
                                }

                            }

                        }

                        // The key list is replaced only after every key has been read, so a
                        // failure returns earlier with data reset.
                        this.m_data = resultField;
                    }
                }
                else
                {
                    LANDETROLog.LogError("Unexpected column number {0} for table {1} when transforming result from key collection.",
                        m_colNo, m_table.Name);
                    Reset();
                    return;
                }
            }
            else
            {
                // Already a bitfield, so only the count is refreshed from it.
                if (m_data is BitFieldEx)
                    m_cachedCount = (m_data as BitFieldEx).Count;
                expressionProgressInfo.SetProgress(1, "Already set to bitfield.");
            }

            expressionProgressInfo.Stop();
        }

        /// <summary>
        /// Sums the index record counts of the listed keys into m_cachedCount and reports whether
        /// the null key was listed. Keys whose count can't be read are skipped.
        /// </summary>
        private void ComputeCachedCountFromKeyList(out bool resultContainsNull)
        {
            resultContainsNull = false;

            if (m_data == null)
                return;

            if (m_data is SortedDictionary<uint, byte[]>)
            {
                m_cachedCount = 0;
                SortedDictionary<uint, byte[]> sortedDict = m_data as SortedDictionary<uint, byte[]>;
                Index3File index3Model = m_table.IndexFile;
                lock (index3Model)
                {

                    // On a dynamic column the null key has no index entry to count, so it is
                    // handled separately.
                    if (m_table.Info.Columns[m_colNo].Dynamic)
                    {

                        foreach (KeyValuePair<uint, byte[]> keyValue in sortedDict)
                        {
                            if (keyValue.Key != Const.NULL_VALUE_KEY)
                            {
                                long count;
                                if (m_table.IndexFile.GetRecordsCountForKey((uint)m_colNo * Const.KEY_MULTIPLIER + keyValue.Key,
                                        out count))
                                    m_cachedCount += count;
                            }
                            else
                            {
                                resultContainsNull = true;
                            }
                        }

                        if (resultContainsNull)
                        {
                            // Rows with a value are those under listed keys plus those under
                            // unlisted keys; what remains of RowCount are rows without a value,
                            // which match the null key. Example: RowCount 100, listed keys 30,
                            // unlisted keys 50 gives 20 null rows and a count of 50.
                            long countForAll = m_cachedCount;

                            SortedDictionary<uint, byte[]> dict = null;
                            // The complement is taken against the whole column, so it has the
                            // column's unlisted value keys.
                            m_table.Columns[m_colNo].GetComplementKeys(m_data as
                                SortedDictionary<uint, byte[]>, out dict, null);

                            foreach (KeyValuePair<uint, byte[]> keyValue in dict)
                            {
                                long count;
                                if (m_table.IndexFile.GetRecordsCountForKey((uint)m_colNo * Const.KEY_MULTIPLIER + keyValue.Key,
                                        out count))
                                    countForAll += count;
                            }

                            m_cachedCount += m_table.RowCount - countForAll;
                        }
                    }
                    else
                    {
                        // Non-dynamic columns have an index entry for every listed key, including
                        // the null key, so a plain sum is enough.
                        foreach (KeyValuePair<uint, byte[]> keyValue in sortedDict)
                        {
                            long count;
                            if (m_table.IndexFile.GetRecordsCountForKey((uint)m_colNo * Const.KEY_MULTIPLIER + keyValue.Key,
                                    out count))
                                m_cachedCount += count;
                        }
                    }
                }
            }
        }

        private void ComputeCachedCountFromBitField()
        {
            if (m_data == null)
                return;

            if (m_data is BitFieldEx)
                m_cachedCount = (m_data as BitFieldEx).Count;
        }

        /// <summary>
        /// Writes the rows set in the bitfield into index3Stream as pairs of multiplied sort-column
        /// key and row id. It expects m_data to be a bitfield already.
        /// </summary>
        internal void MemorySortToIndex3Cache(DSorter sort, Index3File index3Stream, 
            DQueryProgressNode saveToFileProgress)
        {
            saveToFileProgress.Start();

            BitFieldEx field = (BitFieldEx)m_data;
            SortedSet<long> enabledRecord = field.ToSortedSet();

            long pseudoRowSize = m_table.PseudoRowSize;
            List<long> ids = new List<long>(enabledRecord.Count);
            foreach (long id in enabledRecord)
            {
                // Set bits are row numbers; multiplying by PseudoRowSize gives the ids that
                // GetPseudoRowsByIds takes, the reverse of the division in ToOperational.
                ids.Add(id * pseudoRowSize);
            }

            List<PseudoRow> pseudoRows = m_table.GetPseudoRowsByIds(ids);
            List<DRow> rows = m_table.GetRows(pseudoRows);

            List<KeyValuePair<uint, long>> keyRecords = new List<KeyValuePair<uint, long>>(rows.Count);
            foreach (DRow row in rows)
            {
                // The row's value is turned into that column's value key; the null key stays
                // unmultiplied, matching how null keys are kept raw elsewhere.
                uint keyval = m_table.Columns[sort.ColumnNo].GetValueIndex(row.GetValue(sort.ColumnNo));
                if (keyval != Const.NULL_VALUE_KEY)
                    keyval += (uint)(sort.ColumnNo * Const.KEY_MULTIPLIER);

                keyRecords.Add(new KeyValuePair<uint, long>(keyval, row.Id));
            }

            Index3File index3Model = index3Stream;
            // All pairs are inserted in one call under the stream's lock.
            lock (index3Model)
            {
                index3Stream.InsertValues(keyRecords);
            }
            m_cachedCount = Count;

            saveToFileProgress.Stop();
        }

        /// <summary>
        /// Writes the bitfield to a linear stream and logs whether the bitfield count, the counted
        /// records and the fetched records agree. The cached count is set to the bitfield's own
        /// count either way.
        /// </summary>
        internal void ToLinearStream(FastSeekStream stream, DQueryProgressNode saveToFileProgress)
        {
            long precomputedRecordCount = ((BitFieldEx)m_data).Count;
            long actualRecordCount = 0;
            long computedRecordCount = ((BitFieldEx)m_data).ToFastStream(stream,
                m_table.PseudoRowSize,
                saveToFileProgress, m_table.RowCount, out actualRecordCount);

            if (precomputedRecordCount == computedRecordCount && computedRecordCount == actualRecordCount)
            {
                LANDETROLog.LogInfo("Consistent linear cache save {0} == {1} == {2}",
                    precomputedRecordCount, computedRecordCount, actualRecordCount);
            }
            else
            {
                LANDETROLog.LogWarning("Inconsistent linear cache save - expected {0}, counted {1}, fetched {2}",
                    precomputedRecordCount, computedRecordCount, actualRecordCount);
            }

            m_cachedCount = precomputedRecordCount;
        }

        /// <summary>
        /// Writes the bitfield's records to index3Stream in the key order of sortedIDsList, under
        /// the table index file lock. A count mismatch is only logged, and the cached count is
        /// still the bitfield count.
        /// </summary>
        internal void ToIndex3Stream(Index3File index3Stream, List<uint> sortedIDsList, 
            DQueryProgressNode saveToFileProgress)
        {
            long precomputedRecordCount = ((BitFieldEx)m_data).Count;
            long actualRecordCount = 0;

            Index3File index3Model = m_table.IndexFile;
            lock (index3Model)
            {
                BitFieldEx bitField = (BitFieldEx)m_data;
                actualRecordCount = m_table.IndexFile.BitFieldToRecordStreamInKeyOrder(ref bitField,
                        sortedIDsList,
                        index3Stream, m_table.PseudoRowSize, saveToFileProgress, m_table.RowCount);
            }

            if (precomputedRecordCount == actualRecordCount)
            {
                LANDETROLog.LogInfo("Consistent index3 cache save {0} == {1}",
                    precomputedRecordCount, actualRecordCount);
            }
            else
            {
                LANDETROLog.LogInfo("Inconsistent cache save - expected {0}, fetched {1}",
                    precomputedRecordCount, actualRecordCount);
            }

            m_cachedCount = precomputedRecordCount;
        }

        /// <summary>
        /// Turns a key-list result into index keys, column times KEY_MULTIPLIER plus value key,
        /// optionally in sort order. It returns null when the data is a bitfield or empty, or when
        /// sorting yields nothing.
        /// </summary>
        internal List<uint> GetMultipliedKeys(DSorter sortParams, uint columnNo, out BitFieldEx unindexedValuesBitField)
        {
            unindexedValuesBitField = null;

            if (m_data is SortedDictionary<uint, byte[]>)
            {
                SortedDictionary<uint, byte[]> keyDict = m_data as SortedDictionary<uint, byte[]>;
                List<uint> multipliedKeys = new List<uint>(keyDict.Count);

                if (sortParams == null)
                {
                    bool hasZero = false;
                    foreach (KeyValuePair<uint, byte[]> keyValue in keyDict)
                    {
                        // The null key is kept raw because it has no column-specific index key.
                        if (keyValue.Key == Const.NULL_VALUE_KEY)
                        {
                            multipliedKeys.Add(keyValue.Key);
                            hasZero = true;
                            continue;
                        }

                        multipliedKeys.Add((uint)(columnNo * Const.KEY_MULTIPLIER + keyValue.Key));
                    }

                    // When null is in the list, the rows with no indexed value on this column are
                    // returned separately as a bitfield, since no index key lists them.
                    if (hasZero)
                    {
                        List<uint> allKeysInIndexFile = Table.Columns[(int)columnNo].GetAllMultipliedNotNullKeysForNonFlat();
                        // Gets a bitfield of those record IDs that do not contain any indexed number.
                        m_table.IndexFile.GetUnfilteredBitField(m_table.RowCount, allKeysInIndexFile,
                            out unindexedValuesBitField,
                            m_table.PseudoRowSize);
                    }
                }
                else
                {
                    bool hasZero = false;

                    foreach (KeyValuePair<uint, byte[]> keyValue in keyDict)
                    {
                        if (keyValue.Key == Const.NULL_VALUE_KEY)
                        {
                            hasZero = true;
                            break;
                        }
                    }

                    // The sorter gives every multiplied key in sort order, and is told whether
                    // rows without values must also be produced.
                    List<uint> sortedKeys = sortParams.Evaluate(ResultSetType.SingleColumnQuery,
                        out unindexedValuesBitField,
                        hasZero);

                    if (sortedKeys == null)
                        return null;

                    foreach (uint keyVal in sortedKeys)
                    {
                        // keyVal modulo KEY_MULTIPLIER recovers the value key, so only keys in
                        // this result are kept, in the sorter's order; the raw null key is checked
                        // as it is.
                        if (keyDict.ContainsKey(Const.NULL_VALUE_KEY == keyVal ?
                            Const.NULL_VALUE_KEY : (keyVal % Const.KEY_MULTIPLIER)))
                        {
                            multipliedKeys.Add(keyVal);
                        }
                    }
                }

                return multipliedKeys;
            }

            return null;
        }
    }
}
