/*
 * Defines an index type that satisfies the abstract Index3File contract but refuses to work: each
 * override shown throws NotSupportedException, so any open, read, count, insert, undo or bit-field
 * streaming call fails at once. No state is loaded or kept. The file also declares
 * IndexKeyUndoInfo, the per-key record that UndoInsert receives as a list.
 */
using System;
using System.Collections.Generic;

using DLibCommon.Meta;
using DLibCommon.Query;
using DLib.v2.Query;
using DLib.v2.Storage;

namespace DLib.v2
{
    public class Index3FileIdsRange : Index3File
    {
        #region Index3File Abstract Members
        /// <summary>
        /// Opening is refused as well, so an instance never reaches a usable state and callers must
        /// send real index work to another Index3File type.
        /// </summary>
        public override bool Open(string dataDirPrm, string indexName)
        {
            throw new NotSupportedException();
        }

        public override void ReOpen()
        {
            throw new NotSupportedException();
        }

        public override void GetKeysList(out List<uint> keysList)
        {
            throw new NotSupportedException();
        }

        public override bool GetRecordsCountForKey(uint key, out long recordsCount)
        {
            throw new NotSupportedException();
        }

        public override bool GetRecordsForKey(uint key, long offset, long count, out List<long> recordIDs)
        {
            throw new NotSupportedException();
        }

        public override bool GetRecordsForKey(uint key, out List<long> recordIDs)
        {
            throw new NotSupportedException();
        }

        public override long GetTotalIDEntriesCount()
        {
            throw new NotSupportedException();
        }

        public override bool InsertValues(List<KeyValuePair<uint, long>> values, TransactionLog crtTransactionLog = null)
        {
            throw new NotSupportedException();
        }

        public override bool UndoInsert(List<IndexKeyUndoInfo> undoInfo)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws before touching any ref argument, so the caller's bit field, counters and insert
        /// list keep their incoming values.
        /// </summary>
        internal override void BitFieldToRecordStreamForKey(ref BitFieldEx bitField, uint key, Index3File index3Stream, int pseudoRowSize, DQueryProgressNode recordsProcessedProgress, long totalRowCount, ref long crtProcessedRecords, ref List<KeyValuePair<uint, long>> valuesToInsert, ref long insertedRecords)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// One entry per key for UndoInsert's list; the three public fields are filled only by the
    /// constructor below.
    /// </summary>
    public class IndexKeyUndoInfo
    {
        public uint key;
        public long previousKeyCount;
        public long maxKeyCountBeforeUndo;

        /// <summary>
        /// The parameter _previousCount fills the field previousKeyCount; the other two map by
        /// matching names.
        /// </summary>
        public IndexKeyUndoInfo(uint _key, long _previousCount, long _maxKeyCountBeforeUndo)
        {
            this.key = _key;
            this.previousKeyCount = _previousCount;
            this.maxKeyCountBeforeUndo = _maxKeyCountBeforeUndo;
        }
    }
}
