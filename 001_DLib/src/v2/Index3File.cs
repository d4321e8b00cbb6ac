/*
 * Keeps an on-disk index that maps 32-bit keys to lists of record IDs, stored in three files. The
 * key file holds one 4-byte key per level-2 block. The level-2 file holds fixed-size blocks that
 * list 5-byte raw block numbers. The raw data file holds blocks of 5-byte record IDs, and each
 * list ends at the first slot made wholly of padding bytes. Open must run first: LoadFiles
 * rebuilds each key's chain of level-2 blocks from the key file and finds the raw file's append
 * point. InsertValues tops up a key's last raw and level-2 blocks, then appends new blocks at the
 * file ends; reads walk a key's chain, cache level-2 contents lazily in a bounded queue, and
 * decode IDs from raw blocks, either whole, by offset and count, or across a key list, or filtered
 * through a bit field into a second index.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DLib.v2
{
    public class Index3File
    {
        /// <summary>
        /// Bytes per key-file entry; entry n holds the key that owns level-2 block n, so the key
        /// file and the level-2 file grow in step.
        /// </summary>
        private const int KEY_TOTAL_SIZE = 4;
        /// <summary>
        /// Default key entries to reserve; Open also sizes the level-2 reserve from this count, one
        /// level-2 block per key entry.
        /// </summary>
        private const int RESERVED_KEY_ENTRIES = 1 << 16;
        /// <summary>
        /// Key entries LoadFiles reads per page: 16384 × 4 = 65536 bytes per read.
        /// </summary>
        private const int KEY_PAGE_SIZE = 1 << 14;

        /// <summary>
        /// Each level-2 entry is a raw block number stored in 5 bytes, low byte first, as
        /// FillLvl2Content decodes it; record IDs in raw blocks use the same 5-byte form.
        /// </summary>
        private const int LVL2_POINTER_SIZE = 5;
        /// <summary>
        /// 1024 / 5 = 204 entries, so with the 4-byte reserved zone a level-2 block is 204 × 5 + 4
        /// = 1024 bytes.
        /// </summary>
        private const int LVL2_ENTRIES_PER_BLOCK = 1024 / LVL2_POINTER_SIZE;
        private const int LVL2_BLOCK_RESERVED_ZONE_SIZE = 4;
        private const int LVL2_BLOCK_SIZE = LVL2_ENTRIES_PER_BLOCK * LVL2_POINTER_SIZE + LVL2_BLOCK_RESERVED_ZONE_SIZE;

        /// <summary>
        /// Record IDs per raw block, called R in the comments below; inserts fill a raw block up to
        /// R records before starting a new one.
        /// </summary>
        private const int REC_IDS_PER_BLOCK = 1024 / Const.REC_ID_SIZE;
        private const int REC_ID_BLOCK_RESERVED_ZONE_SIZE = 4;
        /// <summary>
        /// Block n of the raw file starts at byte n × REC_ID_BLOCK_SIZE; the in-memory lists hold
        /// these byte offsets, while the level-2 file holds the numbers n.
        /// </summary>
        private const int REC_ID_BLOCK_SIZE = REC_IDS_PER_BLOCK * Const.REC_ID_SIZE + REC_ID_BLOCK_RESERVED_ZONE_SIZE;

        private const int RESERVED_REC_ID_BLOCKS = 1 << 16;
        /// <summary>
        /// Records in a level-2 block whose raw blocks are all full; counting and offset lookup
        /// treat every level-2 block except a key's last as holding this many.
        /// </summary>
        private const int REC_IDS_PER_LVL2_BLOCK = REC_IDS_PER_BLOCK * LVL2_ENTRIES_PER_BLOCK;
        /// <summary>
        /// Raw-file bytes WriteNewBlocks reserves for each complete new level-2 block.
        /// </summary>
        private const int RAW_FILE_SIZE_SPACE_PER_LVL2_COMPLETE_BLOCK = LVL2_ENTRIES_PER_BLOCK * LVL2_BLOCK_SIZE;

        private string dataDir;

        /// <summary>
        /// Per key, its level-2 blocks in key-file order; the last element is the block new records
        /// are appended to.
        /// </summary>
        private Dictionary<UInt32, List<Lvl2Block>> m_keys = new Dictionary<UInt32, List<Lvl2Block>>();
        /// <summary>
        /// Level-2 blocks in use, equal to the key entries read before the terminator; the next new
        /// level-2 block and its key entry are written at this index.
        /// </summary>
        private UInt32 m_totalLvl2BlocksCount;
        private FastStream m_keyStream;

        /// <summary>
        /// Raw blocks in use; the next new raw block gets this number and is written at this count
        /// × REC_ID_BLOCK_SIZE.
        /// </summary>
        private Int64 m_rawDataBlocksCount;
        /// <summary>
        /// Level-2 blocks whose contents FillLvl2Content has cached, oldest first, so the cache can
        /// be trimmed.
        /// </summary>
        private Queue<Lvl2Block> m_filledBlocks = new Queue<Lvl2Block>();

        private FastStream m_lvl2Stream;
        private FastStream m_rawDataStream;

        private string keyFileName;
        private string lvl2FileName;
        private string rawDataFileName;
        /// <summary>
        /// Reserve sizes handed to the streams in Open and ReOpen.
        /// </summary>
        private int m_reservedKeyEntries;
        private int m_reservedRecIDBlocks;

        public Index3File()
        {
            m_reservedKeyEntries = RESERVED_KEY_ENTRIES;
            m_reservedRecIDBlocks = RESERVED_REC_ID_BLOCKS;
        }

        /// <summary>
        /// Rounds the record reserve to whole raw blocks plus one: 3R entries reserve 4 blocks, and
        /// so does 3R + 1.
        /// </summary>
        public Index3File(int reservedKeyEntries, int reservedRecIDEntries)
        {
            m_reservedKeyEntries = reservedKeyEntries;
            m_reservedRecIDBlocks = reservedRecIDEntries / REC_IDS_PER_BLOCK + 1;
        }

        /// <summary>
        /// Sum of the three file lengths; needs the streams open, since CloseFile sets them to
        /// null.
        /// </summary>
        public long GetSize()
        {
            return m_keyStream.Length + m_lvl2Stream.Length + m_rawDataStream.Length;
        }

        #region Initialization/Opening existing data
        /// <summary>
        /// Builds the three paths by plain concatenation, so dataDirPrm must already end with a
        /// directory separator: "dir/" and "idx" give "dir/idx_key.dat", "dir/idx_lvl2.dat" and
        /// "dir/idx_rawData.dat".
        /// </summary>
        public static void GetFileNames(string dataDirPrm, string indexName, out string _keyFileName, out string _lvl2FileName, out string _rawDataFileName)
        {
            _keyFileName = _lvl2FileName = _rawDataFileName = dataDirPrm;

            _keyFileName += indexName;
            _keyFileName += "_key.dat";

            _lvl2FileName += indexName;
            _lvl2FileName += "_lvl2.dat";

            _rawDataFileName += indexName;
            _rawDataFileName += "_rawData.dat";
        }

        /// <summary>
        /// Opens or creates the three files, giving each stream a reserve sized from the
        /// constructor's counts and the padding byte, then rebuilds the key chains and write
        /// positions. Returns false when the raw file fails the checks in GetRawFileBlockCount.
        /// </summary>
        public bool Open(string dataDirPrm, string indexName)
        {
            dataDir = dataDirPrm;

            // The names are kept so ReOpen and DeleteFile can reuse them.
            GetFileNames(dataDirPrm, indexName, out keyFileName, out lvl2FileName, out rawDataFileName);

            m_keyStream = new FastStream(
                        new FileStream(keyFileName, FileMode.OpenOrCreate),
                        KEY_TOTAL_SIZE * m_reservedKeyEntries,
                        Const.PADDING_VALUE // blank marker
                    );

            m_lvl2Stream = new FastStream(
                        new FileStream(lvl2FileName, FileMode.OpenOrCreate), 
                        LVL2_BLOCK_SIZE * m_reservedKeyEntries,
                        Const.PADDING_VALUE // blank marker
                    );

            m_rawDataStream = new FastStream(
                        new FileStream(rawDataFileName, FileMode.OpenOrCreate), 
                        REC_ID_BLOCK_SIZE * m_reservedRecIDBlocks,
                        Const.PADDING_VALUE // blank marker
                    );

            return LoadFiles();
        }

        /// <summary>
        /// Must follow a successful Open, since it reuses the file names set there; the chains are
        /// loaded anew from the files.
        /// </summary>
        public void ReOpen()
        {
            // The chains are cleared because LoadFiles adds to any list already present for a key;
            // without this every level-2 block would be listed twice.
            CloseFile();
            m_keys.Clear();

            m_keyStream = new FastStream(
                    new FileStream(keyFileName, FileMode.OpenOrCreate),
                    KEY_TOTAL_SIZE * m_reservedKeyEntries,
                    Const.PADDING_VALUE // blank marker
                );

            m_lvl2Stream = new FastStream(
                        new FileStream(lvl2FileName, FileMode.OpenOrCreate),
                        LVL2_BLOCK_SIZE * m_reservedKeyEntries,
                        Const.PADDING_VALUE // blank marker
                    );

            m_rawDataStream = new FastStream(
                        new FileStream(rawDataFileName, FileMode.OpenOrCreate),
                        REC_ID_BLOCK_SIZE * m_reservedRecIDBlocks,
                        Const.PADDING_VALUE // blank marker
                    );

            // files that fail the check stay closed, so no insert writes at a wrong offset
            if (!LoadFiles())
                CloseFile();
        }

        /// <summary>
        /// Reads the key file from the start, page by page, and numbers level-2 blocks in order, so
        /// the n-th 4-byte entry gives level-2 block n to its key. The scan stops at the first
        /// entry equal to UInt32.MaxValue, at end of file, or at a read whose length is not a
        /// multiple of 4. Then the key and level-2 streams are positioned, and the raw file is
        /// checked.
        /// </summary>
        private bool LoadFiles()
        {
            // get all lvl2 block counts (used to determine KeyCount too)
            m_keyStream.Seek(0, SeekOrigin.Begin);

            int localBufSize = KEY_PAGE_SIZE * KEY_TOTAL_SIZE;
            byte[] localbuf = new Byte[localBufSize];
            int bytesRead = m_keyStream.Read(localbuf, 0, localBufSize);

            bool foundTerminator = false;

            m_totalLvl2BlocksCount = 0;
            // A short read that is still a multiple of 4 is parsed like a full page; a read of 0
            // bytes ends the scan.
            while (bytesRead > 0 && bytesRead % KEY_TOTAL_SIZE == 0)
            {
                int i;
                for (i = 0; i <= bytesRead - KEY_TOTAL_SIZE; i += KEY_TOTAL_SIZE)
                {
                    UInt32 key = BitConverter.ToUInt32(localbuf, i);

                    if (UInt32.MaxValue == key)
                    {
                        foundTerminator = true;
                        break;
                    }
                    
                    // Entries come in file order, so each key's list stays sorted by level-2 index
                    // and its last element is the newest block.
                    if (m_keys.ContainsKey(key))
                        m_keys[key].Add(new Lvl2Block(m_totalLvl2BlocksCount));
                    else
                    {
                        List<Lvl2Block> newBlockInfoList = new List<Lvl2Block>();
                        newBlockInfoList.Add(new Lvl2Block(m_totalLvl2BlocksCount));

                        m_keys[key] = newBlockInfoList;
                    }

                    m_totalLvl2BlocksCount ++;
                }

                if (foundTerminator)
                    break;

                bytesRead = m_keyStream.Read(localbuf, 0, localBufSize);
            }

            // Leaves both streams at the first unused index, just past the last key entry and its
            // level-2 block.
            m_keyStream.Seek(KEY_TOTAL_SIZE * m_totalLvl2BlocksCount, SeekOrigin.Begin);
            m_lvl2Stream.Seek(LVL2_BLOCK_SIZE * m_totalLvl2BlocksCount, SeekOrigin.Begin);

            return GetRawFileBlockCount();
        }

        /// <summary>
        /// Counts the raw blocks in use and leaves the stream at the end of them. A blank first
        /// record slot means an empty file. Otherwise the length must be a whole number of blocks,
        /// and if the last block's first slot holds data, every block counts as used. In all other
        /// cases a binary search finds the last used block; any size or pattern that does not fit
        /// returns false.
        /// </summary>
        private bool GetRawFileBlockCount()
        {
            m_rawDataStream.Seek(0, SeekOrigin.Begin);
            if (m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE))
            {
                m_rawDataStream.Seek(0, SeekOrigin.Begin);
                m_rawDataBlocksCount = 0;
                return true;
            }

            long fileSize = m_rawDataStream.Length;

            // file size is not a multiple of REC_ID_BLOCK_SIZE
            if (fileSize % REC_ID_BLOCK_SIZE != 0)
            {
                return false;
            }

            long totalBlockCountByFileSize = fileSize / REC_ID_BLOCK_SIZE;
            /**
             * CASES
             * case a: last block is blank => find last filled block => should equal totalBlockCount
             * case b: last block is not blank => all blocks are filled => should equal totalBlockCount
             * */

            // check case a
            m_rawDataStream.Seek(-REC_ID_BLOCK_SIZE, SeekOrigin.End);
            // Probes the first record slot of the last block: data there means no block is blank.
            if (!m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE)) // case b
            {
                m_rawDataStream.Seek(0, SeekOrigin.End);
                m_rawDataStream.GrowFile();
                m_rawDataBlocksCount = totalBlockCountByFileSize;
            }
            else
            {
                // The search covers block numbers 0 to total − 1; block 0 is already known to hold
                // data from the first probe.
                long lo = 0;
                long hi = totalBlockCountByFileSize - 1;
                m_rawDataStream.Seek(0, SeekOrigin.End);
                m_rawDataStream.GrowFile();

                // binary search for the boundary between filled and blank blocks
                long mid = 0;
                while (lo < hi)
                {
                    // Each step probes two zones of block mid: its first record slot, and the zone
                    // REC_ID_BLOCK_SIZE − REC_ID_SIZE bytes further on from where the first probe
                    // leaves the stream.
                    mid = (lo + hi) / 2;

                    m_rawDataStream.Seek(mid * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                    bool zoneStarterIsSet = m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE);
                    m_rawDataStream.Seek(REC_ID_BLOCK_SIZE - Const.REC_ID_SIZE, SeekOrigin.Current);
                    bool zoneTerminatorIsSet = m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE);

                    // Both probes find data, so the boundary lies after mid.
                    if (false == zoneStarterIsSet && false == zoneTerminatorIsSet)
                    {
                        lo = mid + 1;
                        continue;
                    }

                    // Both probes are blank, so the boundary lies before mid.
                    if (zoneStarterIsSet && zoneTerminatorIsSet)
                    {
                        hi = mid - 1;
                        continue;
                    }

                    // Data then blank marks mid as the last used block; breaking here keeps lo <
                    // hi true for the test below.
                    if (false == zoneStarterIsSet && zoneTerminatorIsSet)
                    {
                        break;
                    }

                    // A blank start followed by data is an inconsistent layout, so the file is
                    // rejected.
                    if (zoneStarterIsSet && false == zoneTerminatorIsSet)
                    {
                        return false;
                    }
                }

                if (lo < hi) // found the last filled block => there are mid + 1 blocks filled
                {
                    m_rawDataBlocksCount = mid + 1;
                }
                else
                {
                    // The range closed without a direct hit, so block lo is tested alone. With 8
                    // blocks, block 3 showing data in both probes moves lo to 4, block 5 blank in
                    // both moves hi to 4, and the loop ends with lo = hi = 4.
                    m_rawDataStream.Seek(lo * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                    if (m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE))
                    {
                        // Block lo is blank, so the block before it must hold data, making lo the
                        // count; lo is not 0 here because block 0 held data at the start.
                        m_rawDataStream.Seek((lo - 1) * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                        if (!m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE))
                        {
                            m_rawDataBlocksCount = lo;
                        }
                        else return false;
                    }
                    else
                    {
                        // Block lo holds data, so its second probe must be blank, making lo + 1
                        // the count.
                        m_rawDataStream.Seek(REC_ID_BLOCK_SIZE - Const.REC_ID_SIZE, SeekOrigin.Current);
                        if (m_rawDataStream.IsCurrentZoneMarked(Const.REC_ID_SIZE, Const.PADDING_VALUE))
                        {
                            m_rawDataBlocksCount = lo + 1;
                        }
                        else return false;
                    }
                }
            }

            // Sets the append point for new raw blocks.
            m_rawDataStream.Seek(REC_ID_BLOCK_SIZE * m_rawDataBlocksCount, SeekOrigin.Begin);

            return true;
        }

        /// <summary>
        /// Closes whichever streams are open and nulls them, so a second call does nothing.
        /// </summary>
        public void CloseFile()
        {
            if (m_lvl2Stream != null)
            {
                m_lvl2Stream.Close();
                m_lvl2Stream = null;
            }

            if (m_rawDataStream != null)
            {
                m_rawDataStream.Close();
                m_rawDataStream = null;
            }

            if (null != m_keyStream)
            {
                m_keyStream.Close();
                m_keyStream = null;
            }
        }

        /// <summary>
        /// Closes first so the files are released, then removes them by the names set in Open.
        /// </summary>
        public void DeleteFile()
        {
            CloseFile();

            System.IO.File.Delete(keyFileName);
            System.IO.File.Delete(rawDataFileName);
            System.IO.File.Delete(lvl2FileName);
        }
        #endregion
        #region Value Insertion
        /// <summary>
        /// Groups the pairs by key, keeping each key's values in list order, and appends each group
        /// after the key's existing records. An empty list returns true without touching the files.
        /// At the first key that fails it returns false and skips the flushes; writes already
        /// issued for earlier keys stay issued.
        /// </summary>
        public bool InsertValues(List<KeyValuePair<uint, long>> values)
        {
            if (values.Count == 0)
                return true;

            Dictionary<uint, List<long>> grouppedValues = new Dictionary<uint, List<long>>();
            foreach (var kvPair in values)
            {
                if (grouppedValues.ContainsKey(kvPair.Key))
                    grouppedValues[kvPair.Key].Add(kvPair.Value);
                else
                {
                    List<long> tmp = new List<long>();
                    tmp.Add(kvPair.Value);

                    grouppedValues.Add(kvPair.Key, tmp);
                }
            }

            // Keys are taken in dictionary enumeration order; each key's new records still land
            // after its existing ones.
            foreach (var gvPair in grouppedValues)
                if (!InsertValuesAtKey(gvPair.Key, gvPair.Value))
                    return false;

			// Flushes follow the pointer chain: raw blocks first, then the level-2 entries that
			// name them, then the key entries that name those.
			m_rawDataStream.Flush();
			m_lvl2Stream.Flush();
			m_keyStream.Flush();

            return true;
        }

        /// <summary>
        /// Splits the records into four parts: room left in the key's last raw block, new raw
        /// blocks in the free slots of its last level-2 block, whole new level-2 blocks, and one
        /// final partly filled level-2 block. CompleteRawBlock and WriteNewBlocks take the values
        /// in that order. Returns false for the reserved key, for a key with an empty chain, or
        /// when a load or write fails.
        /// </summary>
        private bool InsertValuesAtKey(uint key, List<long> values)
        {
            int valueCount = values.Count;
            if (0 == valueCount)
                return true;
            // 0xFFFFFFFF ends the key file: a key of that value would hide every key after it
            if (Const.PADDING_VALUE_UINT == key)
                return false;

            /** 
             * logic pseudocode:
             * 
             * distribute all values
             * existing key:
             *      complete last lvl2 last incomplete raw record count
             *      fill last raw
             *      fill all new blocks in last lvl2 (raw blocks + possible last one will be incomplete)
             * 
             * make lvl2 block lists with raw record counts
             * make count in raw with 204 raw records
             * etc
             * */

            // instead of completing and counting them separately, we do it in the same place to avoid any further disk seeks
            int recordsToCompleteLastRawBlock = 0;

            int completeNewBlocksLastLvl2Block = 0;
            int recordsLeftForLastLvl2IncompleteRawBlock = 0;

            int completeLvl2BlocksCount = 0;
            int completeBlocksInNewestLvl2Block = 0;
            int recordsLeftForNewestIncompleteRawBlock = 0;

            List<Lvl2Block> currentKeysLvl2List;
            Lvl2Block lastLvl2Block = null; ;
            if (m_keys.TryGetValue(key, out currentKeysLvl2List))
            {
                if (currentKeysLvl2List.Count > 0)
                {
                    lastLvl2Block = currentKeysLvl2List[currentKeysLvl2List.Count - 1];
                    if (!FillLvl2Content(lastLvl2Block))
                        return false;

                    // Free record slots in the last raw block; a block holding R − 2 records
                    // leaves 2, and the count is then capped at the number of values.
                    recordsToCompleteLastRawBlock = REC_IDS_PER_BLOCK - lastLvl2Block.m_lastRawBlockCount;

                    // we write only until his memory is available, and call the rest as new stuff from now on
                    if (recordsToCompleteLastRawBlock > valueCount)
                        recordsToCompleteLastRawBlock = valueCount;
                    valueCount -= recordsToCompleteLastRawBlock;

                    if (valueCount > 0)
                    {
                        // Free raw-block slots left in the last level-2 block, counted against R.
                        int lvl2BlockTerminatorNumber = REC_IDS_PER_BLOCK - lastLvl2Block.m_rawDataBlockIndexList.Count;
                        // When the remainder fits in those slots, it becomes full raw blocks plus
                        // one partial block there; for illustration, with R of 10 and 23 records
                        // left, that is 2 full blocks and one block of 3.
                        if (lvl2BlockTerminatorNumber * REC_IDS_PER_BLOCK > valueCount)
                        {
                            completeNewBlocksLastLvl2Block = valueCount / REC_IDS_PER_BLOCK;
                            recordsLeftForLastLvl2IncompleteRawBlock = valueCount % REC_IDS_PER_BLOCK;

                            valueCount = 0;
                        }
                        else
                        {
                            // Otherwise every free slot takes a full raw block, and the rest
                            // spills into new level-2 blocks.
                            completeNewBlocksLastLvl2Block = lvl2BlockTerminatorNumber;
                            valueCount -= completeNewBlocksLastLvl2Block * REC_IDS_PER_BLOCK;
                        }
                    }
                }
                else
                    return false;
            }

            // The rest goes to fresh level-2 blocks. For illustration, with R of 10 and 235
            // records: 23 full raw blocks and 5 records over. That makes 2 complete level-2 blocks
            // of 10 raw blocks each, then a newest one with 3 full raw blocks and one block of 5.
            if (valueCount > 0)
            {
                int blocksToCompleteLastLvl2 = valueCount / REC_IDS_PER_BLOCK;
                recordsLeftForNewestIncompleteRawBlock = valueCount % REC_IDS_PER_BLOCK;

                completeLvl2BlocksCount = blocksToCompleteLastLvl2 / REC_IDS_PER_BLOCK;
                completeBlocksInNewestLvl2Block = blocksToCompleteLastLvl2 % REC_IDS_PER_BLOCK;
            }

            if (lastLvl2Block != null)
            {
                // Reloads the level-2 list if the cache dropped it since the first load; this is a
                // no-op while the list is still cached.
                if (!FillLvl2Content(lastLvl2Block))
                    return false;

                // complete records
                if (!CompleteRawBlock(ref lastLvl2Block, ref values, recordsToCompleteLastRawBlock))
                    return false;
            }

            // create blocks in steps
            bool result = WriteNewBlocks(key, ref lastLvl2Block,
                    recordsToCompleteLastRawBlock, // number of records used to complete the last raw block
                    completeNewBlocksLastLvl2Block, // no of complete raw block to complete lvl2
                    recordsLeftForLastLvl2IncompleteRawBlock, // number of records to complete the block
                    completeLvl2BlocksCount, // no of new lvl2 blocks bound
                    completeBlocksInNewestLvl2Block, // no of complete raw blocks in the newest lvl2 block
                    recordsLeftForNewestIncompleteRawBlock, // no of records in the last raw block in the lvl2 block
                    ref values
                );

            // Drops the touched block's cached list so later reads decode it from the files again.
            if (lastLvl2Block != null)
            {
                lastLvl2Block.m_lastRawBlockCount = -1;
                lastLvl2Block.m_rawDataBlockIndexList = null;
            }

            return result;

        }

        /// <summary>
        /// Writes the first recordsToCompleteLastRawBlock values right after the records already in
        /// the key's last raw block, then raises that block's cached count. Each value is stored as
        /// the first 5 bytes of its BitConverter form, which are the low bytes on little-endian
        /// machines, so IDs must fit in 40 bits to read back unchanged.
        /// </summary>
        private bool CompleteRawBlock(ref Lvl2Block lastLvl2Block, ref List<Int64> values, Int32 recordsToCompleteLastRawBlock)
        {
            byte[] completeToBeWritten = new byte[recordsToCompleteLastRawBlock * LVL2_POINTER_SIZE];

            for (int k = 0; k < recordsToCompleteLastRawBlock; k++)
            {
                byte[] bytes = BitConverter.GetBytes(values[k]);

                for (int j = 0; j < LVL2_POINTER_SIZE; j++)
                    completeToBeWritten[k * LVL2_POINTER_SIZE + j] = bytes[j];
            }

            // an additional move is performed, but not of high significance 
            // considering that a bound is hit and that costs at least another move
            m_rawDataStream.Seek(lastLvl2Block.m_rawDataBlockIndexList[lastLvl2Block.m_rawDataBlockIndexList.Count - 1] + lastLvl2Block.m_lastRawBlockCount * LVL2_POINTER_SIZE, SeekOrigin.Begin);
            m_rawDataStream.Write(completeToBeWritten, 0, recordsToCompleteLastRawBlock * LVL2_POINTER_SIZE);

            lastLvl2Block.m_lastRawBlockCount += recordsToCompleteLastRawBlock;

            return true;
        }

        /// <summary>
        /// Writes all new raw blocks in one write at the raw append point, numbered from
        /// m_rawDataBlocksCount in the order the values are taken. The key's last level-2 block
        /// gets its blocks first, then the complete new level-2 blocks, then the newest one. Next
        /// come the level-2 and key entries that point to these blocks, and the in-memory chains
        /// and counts are updated. A non-null lastLvl2Block is needed whenever records go to the
        /// key's last level-2 block.
        /// </summary>
        private bool WriteNewBlocks(uint key, ref Lvl2Block lastLvl2Block,
                Int32 recordsToCompleteLastRawBlock,
                Int32 completeNewBlocksLastLvl2Block, // no of complete raw block to complete lvl2
                Int32 recordsLeftForLastLvl2IncompleteRawBlock, // number of records in the incomplete block
                Int32 completeLvl2BlocksCount, // no of new lvl2 blocks bound
                Int32 completeBlocksInNewestLvl2Block, // no of complete raw blocks in the newest lvl2 block
                Int32 recordsLeftForNewestIncompleteRawBlock, // no of records in the last raw block in the lvl2 block
                ref List<long> values)
        {
           

            // Every new raw block takes a full REC_ID_BLOCK_SIZE, partial ones included. For
            // example, one complete and one partial block for the last level-2 block plus 2
            // complete blocks in the newest gives 4 × REC_ID_BLOCK_SIZE.
            int totalBytesToWrite = completeNewBlocksLastLvl2Block * REC_ID_BLOCK_SIZE +
                        completeLvl2BlocksCount * RAW_FILE_SIZE_SPACE_PER_LVL2_COMPLETE_BLOCK +
                        ((recordsLeftForLastLvl2IncompleteRawBlock > 0) ? REC_ID_BLOCK_SIZE : 0) +
                        completeBlocksInNewestLvl2Block * REC_ID_BLOCK_SIZE +
                        ((recordsLeftForNewestIncompleteRawBlock > 0) ? REC_ID_BLOCK_SIZE : 0);

            if (0 == totalBytesToWrite)
                return true;

            byte[] rawDataToWrite = new byte[totalBytesToWrite];

            // Starts past the values CompleteRawBlock already wrote.
            int writeIndex = 0;
            int recordsProcessed = 0;
            for (int j = recordsToCompleteLastRawBlock; j < values.Count; j++)
            {
                byte[] arg = BitConverter.GetBytes(values[j]);

                for (int k = 0; k < LVL2_POINTER_SIZE; k++)
                    rawDataToWrite[writeIndex ++] = arg[k];

                recordsProcessed ++;
                // After every R records the block's reserved tail is padded, so the next record
                // starts at a block boundary.
                if (recordsProcessed % REC_IDS_PER_BLOCK == 0)
                {
                    for (int k = 0; k < LVL2_BLOCK_RESERVED_ZONE_SIZE; k++)
                    {
                        rawDataToWrite[writeIndex ++] = Const.PADDING_VALUE;
                    }
                }
            }

            // complete blocks with 255es
            while (writeIndex < totalBytesToWrite)
                rawDataToWrite[writeIndex ++] = Const.PADDING_VALUE;


            // tempBlockCount hands out raw block numbers for the level-2 file, while
            // newFilePositionForRawDataFile tracks the same blocks as byte offsets for the cache.
            Int64 tempBlockCount = m_rawDataBlocksCount;
            Int64 newFilePositionForRawDataFile = m_rawDataBlocksCount * REC_ID_BLOCK_SIZE; // use these to shift the raw data block ids

            m_rawDataStream.Seek(newFilePositionForRawDataFile, SeekOrigin.Begin);
            m_rawDataStream.Write(rawDataToWrite, 0, totalBytesToWrite);


            // Raw blocks for the key's last level-2 block go in right after its existing entries.
            if (completeNewBlocksLastLvl2Block > 0 || recordsLeftForLastLvl2IncompleteRawBlock > 0)
            {
                int blockCountToAppend = completeNewBlocksLastLvl2Block;
                if (recordsLeftForLastLvl2IncompleteRawBlock > 0)
                    blockCountToAppend ++;

                byte[] rawDataBlockIndicesToWrite = new byte[blockCountToAppend * LVL2_POINTER_SIZE];

                int j = 0;
                while (j < blockCountToAppend)
                {
                    byte[] arg = BitConverter.GetBytes(tempBlockCount);

                    int k = 0;
                    while (k < LVL2_POINTER_SIZE)
                        rawDataBlockIndicesToWrite[j * LVL2_POINTER_SIZE + k] = arg[k++];

                    j ++;
                    tempBlockCount ++;
                }

                m_lvl2Stream.Seek(lastLvl2Block.m_lvl2BlockIndex * LVL2_BLOCK_SIZE + lastLvl2Block.m_rawDataBlockIndexList.Count * LVL2_POINTER_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(rawDataBlockIndicesToWrite, 0, blockCountToAppend * LVL2_POINTER_SIZE);

                for (int k = 0; k < blockCountToAppend; k++)
                {
                    // The cache holds byte offsets, while the file holds block numbers.
                    lastLvl2Block.m_rawDataBlockIndexList.Add(newFilePositionForRawDataFile);
                    newFilePositionForRawDataFile += REC_ID_BLOCK_SIZE;
                }

                // Record count of the newest raw block in this level-2 block; it is R when no
                // partial block was added.
                if (recordsLeftForLastLvl2IncompleteRawBlock > 0)
                {
                    lastLvl2Block.m_lastRawBlockCount = recordsLeftForLastLvl2IncompleteRawBlock;
                }
                else
                {
                    lastLvl2Block.m_lastRawBlockCount = REC_IDS_PER_BLOCK;
                }
            }


            // create blocks in steps, for the complete Lvl2 blocks
            byte[] keyStream = BitConverter.GetBytes(key);

            // Each complete level-2 block gets R consecutive raw block numbers and a padded
            // reserved tail, plus one copy of the key in the key file.
            if (completeLvl2BlocksCount > 0)
            {
                byte[] lvl2BlockIndicesToWrite = new byte[completeLvl2BlocksCount * LVL2_BLOCK_SIZE];
                byte[] lvl2KeyToWrite = new byte[completeLvl2BlocksCount * KEY_TOTAL_SIZE];

                int indexCountInsideLvl2Bytes = 0;
                for (int j = 0; j < completeLvl2BlocksCount; j++)
                {
                    for (int k = 0; k < REC_IDS_PER_BLOCK; k++)
                    {
                        byte[] arg = BitConverter.GetBytes(tempBlockCount);

                        for (int l = 0; l < LVL2_POINTER_SIZE; l++)
                            lvl2BlockIndicesToWrite[indexCountInsideLvl2Bytes ++] = arg[l];

                        tempBlockCount ++;
                    }

                    for (int k = 0; k < LVL2_BLOCK_RESERVED_ZONE_SIZE; k++)
                    {
                        lvl2BlockIndicesToWrite[indexCountInsideLvl2Bytes ++] = Const.PADDING_VALUE;
                    }


                    // key
                    for (int k = 0; k < KEY_TOTAL_SIZE; k++)
                        lvl2KeyToWrite[j * KEY_TOTAL_SIZE + k] = keyStream[k];
                }

                // Both writes go to the next free level-2 index, which keeps key entry n paired
                // with level-2 block n.
                m_lvl2Stream.Seek(m_totalLvl2BlocksCount * LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(lvl2BlockIndicesToWrite, 0, completeLvl2BlocksCount * LVL2_BLOCK_SIZE);

                m_keyStream.Seek(m_totalLvl2BlocksCount * KEY_TOTAL_SIZE, SeekOrigin.Begin);
                m_keyStream.Write(lvl2KeyToWrite, 0, completeLvl2BlocksCount * KEY_TOTAL_SIZE);

                List<Lvl2Block> allBlocksAtKey;
                if (!m_keys.ContainsKey(key))
                {
                    allBlocksAtKey = new List<Lvl2Block>();
                    m_keys[key] = allBlocksAtKey;
                }
                else
                    allBlocksAtKey = m_keys[key];

                for (uint i = 0; i < completeLvl2BlocksCount; i ++)
                    allBlocksAtKey.Add(new Lvl2Block(m_totalLvl2BlocksCount + i));

                m_totalLvl2BlocksCount += (UInt32)completeLvl2BlocksCount;
            }


            // append one incomplete lvl2 block to complete last set in case
            if (completeBlocksInNewestLvl2Block > 0 || recordsLeftForNewestIncompleteRawBlock > 0)
            {
                // The newest level-2 block lists only the raw blocks it uses; the rest of that
                // block is left as the file holds it.
                int size = completeBlocksInNewestLvl2Block + ((recordsLeftForNewestIncompleteRawBlock > 0) ? 1 : 0);

                byte[] rawDataBlockIndicesToWrite = new byte[size * LVL2_POINTER_SIZE];

                int j = 0;
                while (j < size)
                {
                    byte[] arg = BitConverter.GetBytes(tempBlockCount);

                    int k = 0;
                    while (k < LVL2_POINTER_SIZE)
                        rawDataBlockIndicesToWrite[j * LVL2_POINTER_SIZE + k] = arg[k++];

                    j ++;
                    tempBlockCount ++;
                }

                m_lvl2Stream.Seek(m_totalLvl2BlocksCount * LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(rawDataBlockIndicesToWrite, 0, size * LVL2_POINTER_SIZE);


                // key
                m_keyStream.Seek(m_totalLvl2BlocksCount * KEY_TOTAL_SIZE, SeekOrigin.Begin);
                // Written at the same index as the level-2 block just listed.
                m_keyStream.Write(keyStream, 0, KEY_TOTAL_SIZE);

                List<Lvl2Block> allBlocksAtKey;
                if (!m_keys.ContainsKey(key))
                {
                    allBlocksAtKey = new List<Lvl2Block>();
                    m_keys[key] = allBlocksAtKey;
                }
                else
                    allBlocksAtKey = m_keys[key];

                allBlocksAtKey.Add(new Lvl2Block(m_totalLvl2BlocksCount));

                m_totalLvl2BlocksCount ++;
            }


            // Advances the raw append point by the number of blocks just written.
            m_rawDataBlocksCount += totalBytesToWrite / REC_ID_BLOCK_SIZE;
            return true;
        }
        #endregion
        #region Data Retrieval

        /// <summary>
        /// Loads a level-2 block's raw block list and the record count of its last raw block,
        /// unless they are already cached. Entries are decoded until R are taken or one is all
        /// padding bytes, and each block number is stored as a byte offset. Returns false on a
        /// short read or when the last raw block cannot be read.
        /// </summary>
        private bool FillLvl2Content(Lvl2Block lvl2Info)
        {
            bool result = true;
            if (null == lvl2Info.m_rawDataBlockIndexList)
            {
                lvl2Info.m_rawDataBlockIndexList = new List<Int64>(REC_IDS_PER_BLOCK);

                m_lvl2Stream.Seek(lvl2Info.m_lvl2BlockIndex * LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                
                byte[] localbuf = new Byte[LVL2_BLOCK_SIZE];
                int bytesRead = m_lvl2Stream.Read(localbuf, 0, LVL2_BLOCK_SIZE);
                if (bytesRead < LVL2_BLOCK_SIZE)
                    return false;

                for (int i = 0; i < REC_IDS_PER_BLOCK; i++)
                {
                    Int64 rawDataBlockPointer = 0;

                    bool foundTerminator = true;
                    for (int j = 0; j < LVL2_POINTER_SIZE; j++)
                    {
                        Byte current = localbuf[i * LVL2_POINTER_SIZE + j];

                        // Little-endian 5-byte decode: the bytes 01 02 00 00 00 give 1 + 2 × 256 =
                        // 513.
                        rawDataBlockPointer += ((Int64)current) << (8 * j);
                        if (Const.PADDING_VALUE != current)
                        {
                            foundTerminator = false;
                        }
                    }

                    if (foundTerminator)
                        break;

                    // Stored as a byte offset: block n becomes n × REC_ID_BLOCK_SIZE.
                    lvl2Info.m_rawDataBlockIndexList.Add(rawDataBlockPointer * REC_ID_BLOCK_SIZE);
                }

                if (lvl2Info.m_rawDataBlockIndexList.Count > 0)
                {
                    result = GetRawBlockCount(lvl2Info.m_rawDataBlockIndexList[lvl2Info.m_rawDataBlockIndexList.Count - 1], out lvl2Info.m_lastRawBlockCount);
                }

                // Bounds the cache: past 524288 cached blocks, the 10240 oldest lose their lists
                // and are reloaded on next use. The block just loaded keeps its list even if it
                // comes off the queue.
                m_filledBlocks.Enqueue(lvl2Info);
                if (m_filledBlocks.Count > 1 << 19)
                    for (int i = 0; i < 10240; i++)
                    {
                        Lvl2Block toBeFlushed = m_filledBlocks.Dequeue();
                        if (lvl2Info != toBeFlushed)
                        {
                            toBeFlushed.m_lastRawBlockCount = -1;
                            toBeFlushed.m_rawDataBlockIndexList = null;
                        }
                    }
            }
            return result;
        }

        /// <summary>
        /// Reads one whole raw block at the given byte offset and sets blockCount to the number of
        /// records before the first all-padding 5-byte slot, or R if there is none. Returns false
        /// if a full block cannot be read.
        /// </summary>
        private bool GetRawBlockCount(Int64 rawFileOffset, out int blockCount)
        {
            blockCount = 0;
            m_rawDataStream.Seek(rawFileOffset, SeekOrigin.Begin);

            byte[] localbuf = new Byte[REC_ID_BLOCK_SIZE];
            int bytesRead = m_rawDataStream.Read(localbuf, 0, REC_ID_BLOCK_SIZE);
            if (bytesRead < REC_ID_BLOCK_SIZE)
                return false;

            for (blockCount = 0; blockCount < REC_IDS_PER_BLOCK; blockCount++)
            {
                bool foundTerminator = true;
                for (int j = 0; j < LVL2_POINTER_SIZE; j++)
                {
                    if (Const.PADDING_VALUE != localbuf[blockCount * LVL2_POINTER_SIZE + j])
                    {
                        foundTerminator = false;
                        break;
                    }
                }

                if (foundTerminator) break;
            }

            return true;
        }

        /// <summary>
        /// Works out the count from the chain's shape rather than reading every block: full level-2
        /// blocks before the last, full raw blocks before the final one, and the cached count of
        /// that final raw block. For example, 2 level-2 blocks whose last lists 3 raw blocks, the
        /// final one holding 7, give REC_IDS_PER_LVL2_BLOCK + 2R + 7. An unknown key yields 0 and
        /// true.
        /// </summary>
        public bool GetRecordsCountForKey(uint key, out long recordsCount)
        {
            recordsCount = 0;
            List<Lvl2Block> lvl2Blocks;
            if (m_keys.TryGetValue(key, out lvl2Blocks))                         // test for existence of key and in the same time get the list
            {
                int count = lvl2Blocks.Count;
                if (count > 0)
                {
                    recordsCount += (count - 1) * REC_IDS_PER_LVL2_BLOCK;    // for the good blocks we get complete counts

                    Lvl2Block lastLvl2Block = lvl2Blocks[count - 1];         // for the last one we need to load data from disk
                    if (!FillLvl2Content(lastLvl2Block))
                        return false;

                    int blockCount = lastLvl2Block.m_rawDataBlockIndexList.Count;
                    if (blockCount > 0)
                    {
                        recordsCount += (blockCount - 1) * REC_IDS_PER_BLOCK;
                        recordsCount += lastLvl2Block.m_lastRawBlockCount;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves records into index3Stream key by key, in the order of keys. Only records whose row
        /// bit is set in bitField are kept, and each bit is cleared as its record is taken, so a
        /// successfully inserted row goes under the first listed key that holds it. Rows still set
        /// afterwards go to bitField.AppendToIndex3File with key UInt32.MaxValue − 1. Returns the
        /// number of records inserted.
        /// </summary>
        internal Int64 BitFieldToRecordStreamInKeyOrder(ref DLib.v2.Filter.BitFieldEx bitField, List<UInt32> keys, Index3File index3Stream, int pseudoRowSize, Filter.DQueryProgressNode recordsProcessedProgress, Int64 totalRowCount)
        {
            recordsProcessedProgress.Start();
            recordsProcessedProgress.SetProgress(0, "Start processing records for sort to file.");

            Int64 insertedRecords = 0;
            Int64 crtProcessedRecords = 0;

            // try avoid too many writes and lvl2 jumps in the index3 file => hold the records in an array and write them all in one step
            List<KeyValuePair<uint, long>> valuesToInsert = new List<KeyValuePair<uint, long>>(1 << 20);

            recordsProcessedProgress.ResetFetchRecordsTotalCount(totalRowCount);

            foreach (UInt32 key in keys)
                BitFieldToRecordStreamForKey(ref bitField, key, index3Stream, pseudoRowSize, recordsProcessedProgress, totalRowCount, ref crtProcessedRecords, ref valuesToInsert, ref insertedRecords);

            if (bitField.Count > 0)
                bitField.AppendToIndex3File(index3Stream, pseudoRowSize, UInt32.MaxValue - 1, recordsProcessedProgress, ref crtProcessedRecords, ref insertedRecords, totalRowCount);

            recordsProcessedProgress.SetFetchRecordsCompletedCount(totalRowCount);
            recordsProcessedProgress.Stop();
            return insertedRecords;
        }

        /// <summary>
        /// Loads the key's whole chain, then passes each raw block through
        /// IntersectRawBlockWithBitField, reporting progress after each full level-2 block and
        /// after the last one. The key's final raw block is read with its partial count and flushes
        /// the buffer. Logs and returns early if the count or a level-2 block cannot be loaded.
        /// </summary>
        private void BitFieldToRecordStreamForKey(ref DLib.v2.Filter.BitFieldEx bitField, UInt32 key, Index3File index3Stream, int pseudoRowSize, Filter.DQueryProgressNode recordsProcessedProgress, Int64 totalRowCount, ref Int64 crtProcessedRecords, ref List<KeyValuePair<uint, long>> valuesToInsert, ref Int64 insertedRecords)
        {
            Int64 recordsInCurrentKey;
            if (!GetRecordsCountForKey(key, out recordsInCurrentKey))
            {
                LANDETROLog.LogError("Failed to get record count for key {0}.", key);
                return;
            }
            if (recordsInCurrentKey <= 0)
                return;

            Lvl2Block lastLvl2Block;
            List<Lvl2Block> currentChain;
            if (m_keys.TryGetValue(key, out currentChain))                          // test for existence of key and in the same time get the list
            {
                for (int i = 0; i < currentChain.Count; i++)
                {
                    Lvl2Block current = currentChain[i];
                    if (!FillLvl2Content(current))
                    {
                        LANDETROLog.LogError("Failed to fill lvl2 content for key {0}.", key);
                        return ;
                    }
                }
                
                for (int k = 0; k < currentChain.Count - 1; k++)
                {
                    foreach (var rawBlockPointer in currentChain[k].m_rawDataBlockIndexList) // for the good blocks we get complete counts
                        IntersectRawBlockWithBitField(key, rawBlockPointer, REC_IDS_PER_BLOCK, ref bitField, index3Stream, ref valuesToInsert, false, pseudoRowSize, ref insertedRecords);
                    crtProcessedRecords += currentChain[k].m_rawDataBlockIndexList.Count * REC_IDS_PER_BLOCK;
                    string progressText = crtProcessedRecords.ToString() + " out of " + totalRowCount.ToString() + " records ID were processed.";
                    // Fraction of totalRowCount done, or 0 when the total is 0, which avoids
                    // dividing by zero.
                    recordsProcessedProgress.SetProgress(((totalRowCount > 0) ? (double)crtProcessedRecords / totalRowCount : 0.0d), progressText);
                    recordsProcessedProgress.SetFetchRecordsCompletedCount((uint)crtProcessedRecords);
                }

                lastLvl2Block = currentChain[currentChain.Count - 1];       // for the last one we need to load data from disk
                {
                    List<Int64> lastRawDataBlockIndexList = lastLvl2Block.m_rawDataBlockIndexList;
                    {
                        int i = 0;
                        for (i = 0; i < lastRawDataBlockIndexList.Count - 1; i++) // for the good blocks we get complete counts
                            IntersectRawBlockWithBitField(key, lastRawDataBlockIndexList[i], REC_IDS_PER_BLOCK, ref bitField, index3Stream, ref valuesToInsert, false, pseudoRowSize, ref insertedRecords);
                        IntersectRawBlockWithBitField(key, lastRawDataBlockIndexList[lastRawDataBlockIndexList.Count - 1], lastLvl2Block.m_lastRawBlockCount, ref bitField, index3Stream, ref valuesToInsert, true, pseudoRowSize, ref insertedRecords);
                        crtProcessedRecords += (lastRawDataBlockIndexList.Count - 1) * REC_IDS_PER_BLOCK + lastLvl2Block.m_lastRawBlockCount;
                        string progressText = crtProcessedRecords.ToString() + " out of " + totalRowCount.ToString() + " records ID were processed.";
                        recordsProcessedProgress.SetProgress(((totalRowCount > 0) ? (double)crtProcessedRecords / totalRowCount : 0.0d), progressText);
                        recordsProcessedProgress.SetFetchRecordsCompletedCount((uint)crtProcessedRecords);
                    }
                }
            }

        }

        /// <summary>
        /// Reads every record of the key. Every raw block is read in full except the last one of
        /// the last level-2 block, which is read up to its cached count. An unknown key returns
        /// true with an empty list.
        /// </summary>
        public bool GetRecordsForKey(uint key, out List<Int64> recordIDs)
        {
            recordIDs = null;
            long recordsCount;
            if (!GetRecordsCountForKey(key, out recordsCount))
                return false;
            // Presized from the count, which the cast assumes fits in an int.
            recordIDs = new List<Int64>((int)recordsCount);
            if (0 == recordsCount) return true;

            List<Lvl2Block> currentChain;
            if (m_keys.TryGetValue(key, out currentChain))                          // test for existence of key and in the same time get the list
            {
                for (int i = 0; i < currentChain.Count; i++)
                {
                    Lvl2Block current = currentChain[i];
                    if (!FillLvl2Content(current))
                        return false;
                }

                for (int k = 0; k < currentChain.Count - 1; k++)
                {
                    foreach (var rawBlockPointer in currentChain[k].m_rawDataBlockIndexList)        // for the good blocks we get complete counts
                        if (!ReadFromRawBlock(rawBlockPointer, 0, REC_IDS_PER_BLOCK, ref recordIDs))
                            return false;
                }

                Lvl2Block lastLvl2Block = currentChain[currentChain.Count - 1];     // for the last one we need to load data from disk
                List<Int64> lastRawDataBlockIndexList = lastLvl2Block.m_rawDataBlockIndexList;
                for (int i = 0; i < lastRawDataBlockIndexList.Count - 1; i++)       // for the good blocks we get complete counts
                    if (!ReadFromRawBlock(lastRawDataBlockIndexList[i], 0, REC_IDS_PER_BLOCK, ref recordIDs))
                        return false;
                return ReadFromRawBlock(lastRawDataBlockIndexList[lastRawDataBlockIndexList.Count - 1], 0, lastLvl2Block.m_lastRawBlockCount, ref recordIDs);
            }
            return false;
        }

        /// <summary>
        /// Reads up to count records of the key starting at record index offset, clipped at the
        /// key's end; an offset at or past the end returns true with an empty list. The start is
        /// found by arithmetic: offset = REC_IDS_PER_LVL2_BLOCK + 2R + 5 starts in level-2 block 1,
        /// raw block 2, record 5. Returns false for a negative offset or a failed load or read.
        /// </summary>
        public bool GetRecordsForKey(uint key, long offset, long count, out List<Int64> recordIDs)
        {
            recordIDs = null;
            if (offset < 0)
                return false;

            long recordsCount;
            if (!GetRecordsCountForKey(key, out recordsCount))
                return false;

            long finalCountToRead = Math.Min(recordsCount - offset, count);

            if (finalCountToRead <= 0)
            {
                recordIDs = new List<long>(0);
                return true;
            }

            recordIDs = new List<Int64>((int)finalCountToRead);

            int lvl2block = (int)(offset / REC_IDS_PER_LVL2_BLOCK);
            int lvl2block_offset = (int)(offset % REC_IDS_PER_LVL2_BLOCK);
            int rawBlock = lvl2block_offset / REC_IDS_PER_BLOCK;
            int rawBlock_offset = lvl2block_offset % REC_IDS_PER_BLOCK;

            long elementsToRead = finalCountToRead;

            List<Lvl2Block> currentChain;
            if (m_keys.TryGetValue(key, out currentChain))                          // test for existence of key and in the same time get the list
            {
                if (lvl2block >= currentChain.Count)
                    return false;
                int localOffset = rawBlock_offset;
                for (int i = lvl2block; i < currentChain.Count; i++)
                {
                    Lvl2Block current = currentChain[i];
                    if (!FillLvl2Content(current))
                        return false;
                    List<Int64> currentRawBlocks = current.m_rawDataBlockIndexList;
                    for (int j = rawBlock; j < currentRawBlocks.Count; j++)
                    {
                        // The first raw block is read from the in-block offset, later ones from
                        // record 0, and the last read is cut to what is still wanted.
                        int countToRead = REC_IDS_PER_BLOCK - localOffset;
                        if (countToRead > elementsToRead) countToRead = (int)elementsToRead;
                        if (!ReadFromRawBlock(currentRawBlocks[j], localOffset, countToRead, ref recordIDs))
                            return false;

                        elementsToRead -= countToRead;
                        localOffset = 0;

                        if (0 == elementsToRead) break;
                    }

                    rawBlock = 0;  // if more lvl2 blocks used, reset for these stop indexes; only the first is specified in the offset
                    if (0 == elementsToRead) break;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// When the listed keys' counts sum to less than totalRecs, creates a bit field over
        /// totalRecs rows with true as its second argument. It then clears the bit of every indexed
        /// record's row, found as the record ID divided by recMultiplier. Otherwise the out value
        /// stays null. The results of the count and read calls are not checked, and a null read
        /// result is skipped.
        /// </summary>
        internal void GetUnfilteredBitField(long totalRecs, List<UInt32> indexKeys, out DLib.v2.Filter.BitFieldEx unindexedValuesBitField, int recMultiplier = 1)
        {
            unindexedValuesBitField = null;

            long indexedRecordsCount = 0;
            foreach (UInt32 key in indexKeys)
            {
                long recordsCount = 0;
                GetRecordsCountForKey(key, out recordsCount);
                indexedRecordsCount += recordsCount;
            }

            if (indexedRecordsCount < totalRecs)
            {
                unindexedValuesBitField = new DLib.v2.Filter.BitFieldEx(totalRecs, true);
                foreach (UInt32 key in indexKeys)
                {
                    long recordsCount = 0;
                    GetRecordsCountForKey(key, out recordsCount);

                    // read the records of the key in chunks
                    long chunkStart = 0;
                    while (chunkStart < recordsCount)
                    {
                        // Chunks of at most 1,000,000 records: a key with 2,500,000 records is
                        // read as 0–999999, 1000000–1999999 and 2000000–2499999.
                        long chunkEnd = Math.Min(recordsCount - 1, chunkStart + 1000000 - 1);
                        List<Int64> recordIDs;
                        GetRecordsForKey(key, chunkStart, chunkEnd - chunkStart + 1, out recordIDs);
                        if (recordIDs != null)
                        {
                            foreach (Int64 recordID in recordIDs)
                            {
                                Int64 trueRecordID = recordID / recMultiplier;
                                // Rows at or beyond totalRecs are ignored.
                                if (trueRecordID < totalRecs)
                                    unindexedValuesBitField.Set(trueRecordID, false);
                            }
                        }
                        chunkStart = chunkEnd + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the records at positions first to last, inclusive, of one sequence: each key's
        /// records in keyList order, followed by the rows in extraRecords, whose values come
        /// through GetIntervalValuesMultiplied with idMultiplier. Returns null when first lies past
        /// everything, or when a count or read fails.
        /// </summary>
        internal List<Int64> GetRecordsForKeyList(long first, long last, List<UInt32> keyList, DLib.v2.Filter.BitFieldEx extraRecords = null, int idMultiplier = 1)
        {
            long currentKeyRecordsCount = 0;
            long totalRecordsInKeys = 0;

            int iFirstKey = 0;
            long extraRecordsCount = (extraRecords != null) ? extraRecords.Count : 0;
            // Finds the key that holds position first by stopping once the running total passes
            // it.
            for (; iFirstKey < keyList.Count; iFirstKey++)
            {
                if (!GetRecordsCountForKey(keyList[iFirstKey], out currentKeyRecordsCount))
                    return null;

                totalRecordsInKeys += currentKeyRecordsCount;

                if (totalRecordsInKeys > first) break;
            }

            // requested interval is out of the index value boundary
            if (first >= totalRecordsInKeys)
            {
                if (extraRecordsCount == 0)
                    return null;

                long totalIndexValueRange = totalRecordsInKeys + extraRecordsCount;
                if (first >= totalIndexValueRange) // requested interval is out of the index & bitarray value boundary
                    return null;

                return extraRecords.GetIntervalValuesMultiplied(first - totalRecordsInKeys, last - totalRecordsInKeys, idMultiplier);
            }

            // requested interval is included in the index value boundary
            int iLastkey = iFirstKey;

            List<Int64> offsets = new List<long>();
            List<Int64> counts = new List<long>();

            // Offset of first inside its key; the running total minus this key's count is where
            // the key starts. With counts 10, 5 and 8 and first = 12, the scan stops at the second
            // key with total 15, giving 12 + 5 − 15 = 2.
            offsets.Add(first + currentKeyRecordsCount - totalRecordsInKeys);
            if (last < totalRecordsInKeys)
            {
                counts.Add(last - first + 1);
            }
            else
            {
                // The range runs past this key, so it takes the rest of this key, then whole keys,
                // then the head of the key where last falls. Continuing the example with last =
                // 20: 3 records from the second key, then the third key raises the total to 23 and
                // takes 20 − 23 + 8 + 1 = 6, for 9 records in all.
                counts.Add(currentKeyRecordsCount - offsets[0]);
                iFirstKey++;
                for (; iFirstKey < keyList.Count; iFirstKey++)
                {
                    if (!GetRecordsCountForKey(keyList[iFirstKey], out currentKeyRecordsCount))
                        return null;
                    totalRecordsInKeys += currentKeyRecordsCount;
                    
                    offsets.Add(0);
                    if (last >= totalRecordsInKeys)
                    {
                        counts.Add(currentKeyRecordsCount);
                    }
                    else
                    {
                        counts.Add(last - totalRecordsInKeys + currentKeyRecordsCount + 1);
                        break;
                    }
                }
            }

            // Capacity for the whole inclusive range.
            int resultLength = (int)(last - first + 1);
            List<Int64> resultValues = new List<long>(resultLength);
            for (int i = 0; i < counts.Count; i++)
            {
                List<Int64> singleKeyResult;
                // keyList[iLastkey + i] pairs each key with its offset and count, since both lists
                // start at the key holding first.
                if (GetRecordsForKey(keyList[iLastkey + i], offsets[i], counts[i], out singleKeyResult))
                {
                    foreach (var ID in singleKeyResult)
                        resultValues.Add(ID);
                }
                else
                {
                    LANDETROLog.LogError("Index3 - Cannot get records for key {0}.", keyList[iLastkey + i]);
                    return null;
                }
            }

            // requested interval is included in the index but is out of the index value boundary (e.g: NULL values)
            if (last >= totalRecordsInKeys && extraRecordsCount > 0)
            {
                // Positions past the last key's records continue into extraRecords from its index
                // 0.
                List<Int64> nullRecords = extraRecords.GetIntervalValuesMultiplied(0, last - totalRecordsInKeys, idMultiplier);
                resultValues.AddRange(nullRecords);
            }

            return resultValues;
        }

        /// <summary>
        /// Appends recCount record IDs decoded from the raw block at the given byte offset,
        /// starting at record startRecord, and returns true.
        /// </summary>
        private bool ReadFromRawBlock(long rawBlockFilePointer, int startRecord, long recCount, ref List<Int64> recordIDs)
        {
            m_rawDataStream.Seek(rawBlockFilePointer + startRecord * LVL2_POINTER_SIZE, SeekOrigin.Begin);

            int numberOfBytesToRead = ((int)recCount) * LVL2_POINTER_SIZE;
            byte[] localBuffer = new Byte[numberOfBytesToRead];
            m_rawDataStream.Read(localBuffer, 0, numberOfBytesToRead);

            for (int i = 0; i < recCount; i++)
            {
                Int64 recID = 0;
                for (int j = 0; j < LVL2_POINTER_SIZE; j++)
                {
                    byte current = localBuffer[i * LVL2_POINTER_SIZE + j];
                    recID += ((Int64)current) << (8 * j);
                }
                recordIDs.Add(recID);
            }

            return true;
        }

        /// <summary>
        /// Reads recFromRawBlockCount IDs from one raw block and buffers, under key, each ID whose
        /// row rowID / pseudoRowSize is set in bitField, clearing that bit; with pseudoRowSize 4,
        /// ID 4003 maps to row 1000. The buffer is inserted first if this block could overflow it,
        /// and again at the end when emptyBufOnExit is set. A count of 0 or less returns at once,
        /// leaving buffered values for a later flush.
        /// </summary>
        private void IntersectRawBlockWithBitField(uint key, Int64 rawBlockFilePointer, Int32 recFromRawBlockCount, ref DLib.v2.Filter.BitFieldEx bitField, Index3File index3Stream, ref List<KeyValuePair<uint, long>> valuesToInsert, bool emptyBufOnExit, int pseudoRowSize, ref Int64 insertedRecords)
        {
            if (recFromRawBlockCount <= 0)
                return;

            m_rawDataStream.Seek(rawBlockFilePointer, SeekOrigin.Begin);

            Int32 numberOfBytesToRead = recFromRawBlockCount * LVL2_POINTER_SIZE;
            byte[] localBuffer = new Byte[numberOfBytesToRead];

            m_rawDataStream.Read(localBuffer, 0, numberOfBytesToRead);

			// Flushing before the block keeps the list from growing past its capacity.
			if (valuesToInsert.Capacity < valuesToInsert.Count + numberOfBytesToRead / LVL2_POINTER_SIZE)
			{
				InsertPendingValues(index3Stream, valuesToInsert, bitField, pseudoRowSize, ref insertedRecords);
			}

            for (Int32 recordNoInBlock = 0; recordNoInBlock < recFromRawBlockCount; recordNoInBlock++)
            {
                Int64 rowID = 0;
                int startOfRecord = recordNoInBlock * LVL2_POINTER_SIZE;
                for (int i = 0; i < LVL2_POINTER_SIZE; i++)
                {
                    byte current = localBuffer[startOfRecord + i];
                    rowID += ((Int64)current) << (8 * i);
                }

                Int64 trueRecordID = rowID / pseudoRowSize;
                if (bitField.Get(trueRecordID))      // this record ID is OK, so put it in the index
                {
                    valuesToInsert.Add(new KeyValuePair<uint, long>(key, rowID));
                    bitField.Set(trueRecordID, false);
                }
            }
			
			if (emptyBufOnExit)
			{
				InsertPendingValues(index3Stream, valuesToInsert, bitField, pseudoRowSize, ref insertedRecords);
			}
        }

        /// <summary>
        /// Inserts the pending records into the target index and empties the list. Records that
        /// the target did not take go back to the bit field, whose leftover rows are appended at
        /// the end of the run.
        /// </summary>
        internal static void InsertPendingValues(Index3File index3Stream, List<KeyValuePair<uint, long>> valuesToInsert, DLib.v2.Filter.BitFieldEx bitField, int pseudoRowSize, ref Int64 insertedRecords)
        {
            // A false result and an exception both count as failure.
            bool inserted = false;
            try
            {
                // Locking the target serializes inserts from callers that share it.
                lock (index3Stream)
                {
                    inserted = index3Stream.InsertValues(valuesToInsert);
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error writing intersect bit field buffer: {0}", e.ToString());
            }
            if (inserted)
                insertedRecords += valuesToInsert.Count;
            else
                foreach (var pending in valuesToInsert)
                    bitField.Set(pending.Value / pseudoRowSize, true);
            // Emptied in both outcomes, so the caller's buffer starts afresh.
            valuesToInsert.Clear();
        }
        #endregion
        #region Paranoid check functions

        /// <summary>
        /// Number of distinct keys that have a chain in memory.
        /// </summary>
        public int KeyCount { get { return m_keys.Count; } }

        /// <summary>
        /// Keys in dictionary enumeration order, not sorted.
        /// </summary>
        public void GetKeysList(out List<UInt32> keysList)
        {
            keysList = new List<uint>(m_keys.Count);

            foreach (KeyValuePair<uint, List<Lvl2Block>> kvPair in m_keys)
                keysList.Add(kvPair.Key);
        }

        /// <summary>
        /// Sums the per-key counts; each count may load that key's last level-2 block into the
        /// cache.
        /// </summary>
        public Int64 GetTotalIDEntriesCount()
        {
            Int64 result = 0;

            Int64 recordsCount;
            foreach (KeyValuePair<uint, List<Lvl2Block>> kvPair in m_keys)
            {
                GetRecordsCountForKey(kvPair.Key, out recordsCount);
                result += recordsCount;
            }

            return result;
        }
        #endregion
    }
}
