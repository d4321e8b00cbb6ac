/*
 * Stores, for each 32-bit key, an append-only list of record IDs in three files: a key file of
 * 4-byte owner entries, a lvl2 file of pointer blocks, and a raw data file of ID blocks. Open or
 * ReOpen creates the streams, and LoadFiles rebuilds the in-memory map from each key to its
 * Lvl2Block descriptors, then finds how many raw blocks are in use. InsertValuesAtKey splits new
 * IDs between the key's last partial raw block, new raw blocks under its last lvl2 block, and new
 * lvl2 blocks, and WriteNewBlocks writes them. Readers and UndoInsert load lvl2 block contents
 * lazily through FillLvl2Content, which keeps a bounded cache. Public members lock on the
 * instance, so the private helpers assume that lock is already held.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using DLibCommon.Query;
using DLib.v2.Query;
using DLib.v2.Storage;
using FileFilter;
using GASLog;

namespace DLib.v2
{
    /// <summary>
    /// Goal : Can hold a lot of <key, IDList> pairs
    /// Use case : Indexing external content. We need to keep an index with all the content for various keys
    /// For instance, at key (int value of the hash of a first name) we can have the list of all record IDs that contain that first name
    /// 
    /// Format:
    /// Idea: all our content is in 3 flat files, key file, lvl2File and rawData file.
    /// Key file format: continuous array of 32 bits entries, one entry for each lvl2 block: entry j holds the key that owns lvl2 block j. A key can own several lvl2 blocks. 0xFFFFFFFF marks the end of the used entries.
    /// Inserting more IDs for a key at a later time does not change the existing entries in the key file, it only appends entries when new lvl2 blocks are needed.
    /// Lvl2 file format: continuous array of blocks of 1024 bytes; each block holds up to 204 pointers of 5 bytes (little-endian) to raw data blocks, followed by 4 unused bytes. Unused entries are 0xFF.
    /// Raw RecIds file format : continuous array of blocks of 1024 bytes; each block holds up to 204 record IDs of 5 bytes (little-endian), followed by 4 unused bytes. Unused entries are 0xFF.
    /// 
    /// Flexibility aspects:
    /// If more lvl2 blocks are needed for a key, we just add a block at the end of the lvl2 file and a key entry at the end of the key file.
    /// New record IDs are always written at the end of the raw data file, so existing data never has to be moved.
    /// </summary>
    public class Index3FileIdsList : Index3File
    {
        /// <summary>
        /// Keys are written with BitConverter.GetBytes(uint), so each key file entry is 4 bytes and
        /// the entry for lvl2 block j sits at byte 4 * j.
        /// </summary>
        private const int KEY_TOTAL_SIZE = 4; // must be exactly one word
        /// <summary>
        /// Default count of key entries and lvl2 blocks the streams are pre-sized for: 4 * 65536 =
        /// 256 KiB of key file and 1024 * 65536 = 64 MiB of lvl2 file.
        /// </summary>
        private const int RESERVED_KEY_ENTRIES = 1 << 16; // reserved key / lvl2 block entries
        private const int KEY_PAGE_SIZE = 16384; // 4*4096
        /// <summary>
        /// Lvl2 pointers and record IDs both keep only the first five bytes of
        /// BitConverter.GetBytes(long), so stored values must fit in 40 bits or their high bytes
        /// are lost.
        /// </summary>
        private const int LVL2_POINTER_SIZE = 5; // size of a pointer or of a record ID
        /// <summary>
        /// Several methods use this constant for the number of IDs in a raw block
        /// (m_lastRawBlockCount, GetRawBlockCount, the paged read), so it must stay equal to
        /// REC_IDS_PER_BLOCK.
        /// </summary>
        private const int LVL2_ENTRIES_PER_BLOCK = 204; // how many rawRec IDs blocks
        private const int LVL2_BLOCK_RESERVED_ZONE_SIZE = 4; // last four bytes of a lvl2 block are unused (0xFF)
        /// <summary>
        /// 204 pointers of 5 bytes take 1020 bytes, plus the 4 reserved bytes, so lvl2 block n
        /// starts at byte n * 1024.
        /// </summary>
        private const int LVL2_BLOCK_SIZE = 1024; // 204 * 5 + 4
        private const int REC_IDS_PER_BLOCK = 204; // how many record IDs fit in a rawRec IDs block
        private const int REC_ID_BLOCK_RESERVED_ZONE_SIZE = 4; // last four bytes of rawRec IDs block are reserved, we dont start a next rawRec IDs block after them
        private const int REC_ID_BLOCK_SIZE = 1024; // 204 * 5 + 4
        /// <summary>
        /// Default pre-size of the raw data file in blocks: 65536 * 1024 = 64 MiB.
        /// </summary>
        private const int RESERVED_REC_ID_BLOCKS = 1 << 16; // reserved rawRec IDs blocks
        /// <summary>
        /// Number of IDs under one full lvl2 block. GetRecordsCountForKey and the paged
        /// GetRecordsForKey rely on every lvl2 block of a key except its last holding exactly this
        /// many.
        /// </summary>
        private const int REC_IDS_PER_LVL2_BLOCK = REC_IDS_PER_BLOCK * LVL2_ENTRIES_PER_BLOCK; // 204 * 204 = 41616
        /// <summary>
        /// Raw file bytes used by the raw blocks behind one full lvl2 block. WriteNewBlocks uses it
        /// to size its write buffer.
        /// </summary>
        private const int RAW_FILE_SIZE_SPACE_PER_LVL2_COMPLETE_BLOCK = LVL2_ENTRIES_PER_BLOCK * REC_ID_BLOCK_SIZE; // 208896

        /// <summary>
        /// Equals the number of used key file entries, so it is also the index of the next lvl2
        /// block and key entry to append.
        /// </summary>
        private uint m_totalLvl2BlocksCount; // will always be in range [0..(UINT32_MAX-1)]
        /// <summary>
        /// Count of raw blocks in use. WriteNewBlocks appends new raw blocks at byte
        /// m_rawDataBlocksCount * 1024, and UndoLastRawBlock decrements it.
        /// </summary>
        private long m_rawDataBlocksCount; // will always be in range [0..(UINT32_MAX-1)]
        /// <summary>
        /// Kept so ReOpen pre-sizes the key and lvl2 streams the same way Open did.
        /// </summary>
        private int m_reservedKeyEntries;
        /// <summary>
        /// A count of blocks, not of IDs. The two-argument constructor converts to it.
        /// </summary>
        private int m_reservedRecIDBlocks;
        // in memory -----------------------------------
        private Dictionary<uint, List<Lvl2Block>> m_keys =
            new Dictionary<uint, List<Lvl2Block>>();

        /// <summary>
        /// Lvl2 blocks in the order their contents were loaded. A block is enqueued again each time
        /// FillLvl2Content reloads it, and the front of the queue is released first.
        /// </summary>
        private Queue<Lvl2Block> m_filledBlocks = new Queue<Lvl2Block>();

        public Index3FileIdsList()
        {
            m_reservedKeyEntries = RESERVED_KEY_ENTRIES;
            m_reservedRecIDBlocks = RESERVED_REC_ID_BLOCKS;
        }

        /// <summary>
        /// reservedRecIDEntries counts IDs and is turned into blocks by integer division plus one.
        /// For example, 1000 IDs gives 1000 / 204 + 1 = 5 blocks, and 204 IDs gives 2.
        /// </summary>
        public Index3FileIdsList(int reservedKeyEntries, int reservedRecIDEntries)
        {
            m_reservedKeyEntries = reservedKeyEntries;
            m_reservedRecIDBlocks = reservedRecIDEntries / REC_IDS_PER_BLOCK + 1;
        }

        /// <summary>
        /// Opens or creates the three files. Each is wrapped in a FastStream with a pre-size and
        /// 0xFF, the byte the format uses for unused entries. LoadFiles then rebuilds all in-memory
        /// state, and its result is returned.
        /// </summary>
        public override bool Open(string dataDirPrm, string indexName)
        {
            lock (this)
            {

                // The three file names are stored in fields so ReOpen can reopen the same files
                // without the directory and index name.
                Index3File.GetFileNames(dataDirPrm, indexName, out keyFileName, out lvl2FileName, out rawDataFileName);

                m_keyStream = new FastStream(new FileStream(keyFileName, FileMode.OpenOrCreate), (int)(KEY_TOTAL_SIZE * m_reservedKeyEntries), 0xFF);

                // The lvl2 file is pre-sized from the key entry count because each key entry owns
                // exactly one lvl2 block.
                m_lvl2Stream = new FastStream(new FileStream(lvl2FileName, FileMode.OpenOrCreate), (int)(LVL2_BLOCK_SIZE * m_reservedKeyEntries), 0xFF);
                m_rawDataStream = new FastStream(new FileStream(rawDataFileName, FileMode.OpenOrCreate), (int)(REC_ID_BLOCK_SIZE * m_reservedRecIDBlocks), 0xFF);

                return LoadFiles();
            }
        }

        /// <summary>
        /// Closes and reopens the same three files, then rebuilds the in-memory map and counters
        /// from their contents, dropping all cached lvl2 data.
        /// </summary>
        public override void ReOpen()
        {
            lock (this)
            {
                CloseFile();
                m_keyStream = new FastStream(new FileStream(keyFileName, FileMode.OpenOrCreate), (int)(KEY_TOTAL_SIZE * m_reservedKeyEntries), 0xFF);

                m_lvl2Stream = new FastStream(new FileStream(lvl2FileName, FileMode.OpenOrCreate), (int)(LVL2_BLOCK_SIZE * m_reservedKeyEntries), 0xFF);
                m_rawDataStream = new FastStream(new FileStream(rawDataFileName, FileMode.OpenOrCreate), (int)(REC_ID_BLOCK_SIZE * m_reservedRecIDBlocks), 0xFF);

                // files that fail the check stay closed, so no insert writes at a wrong offset
                if (!LoadFiles())
                    CloseFile();
            }
        }

        /// <summary>
        /// Rebuilds the key map by scanning the key file from the start. Entry j becomes
        /// Lvl2Block(j) in its key's list, so each list is in file order and its last element is
        /// the key's newest lvl2 block. For example, entries 7, 9, 7, 0xFFFFFFFF give key 7 blocks
        /// 0 and 2, key 9 block 1, and a total of 3.
        /// </summary>
        private bool LoadFiles()
        {
            m_keyStream.Seek(0, SeekOrigin.Begin);

            // The key file is read in 64 KiB chunks, 16384 entries at a time.
            Int32 ENTRIES_CHUNK = 65536;
            byte[] buffEntries = new byte[ENTRIES_CHUNK];
            int count = m_keyStream.Read(buffEntries, 0, ENTRIES_CHUNK);
            bool goOut = false;

            // countare noua
            m_keys = new Dictionary<uint, List<Lvl2Block>>();
            m_filledBlocks = new Queue<Lvl2Block>();
            m_totalLvl2BlocksCount = 0;
            m_rawDataBlocksCount = 0;

            // The scan stops on a read of zero bytes or a length that is not a multiple of 4, so
            // only whole 4-byte entries are taken as keys.
            while (count > 0 && count % 4 == 0)
            {
                for (int i = 0; i <= count - KEY_TOTAL_SIZE; i += KEY_TOTAL_SIZE)
                {
                    uint key = BitConverter.ToUInt32(buffEntries, i);
                    // The first 0xFFFFFFFF entry ends the used part of the key file. Nothing after
                    // it is read.
                    if (0xFFFFFFFF == key)
                    {
                        goOut = true;
                        break;
                    }

                    if (m_keys.ContainsKey(key))
                    {
                        
                        m_keys[key].Add(new Lvl2Block(m_totalLvl2BlocksCount));
                    }
                    else
                    {
                        List<Lvl2Block> newList = new List<Lvl2Block>();
                        newList.Add( new Lvl2Block(m_totalLvl2BlocksCount));
                        m_keys[key] = newList;
                    }
                    
                    m_totalLvl2BlocksCount++;
                }
                if (goOut)
                    break;

                count = m_keyStream.Read(buffEntries, 0, ENTRIES_CHUNK);
            }
            // Positions both streams just past the used data. For example, 3 lvl2 blocks give key
            // offset 12 and lvl2 offset 3072.
            m_keyStream.Seek(4L * m_totalLvl2BlocksCount, SeekOrigin.Begin);
            m_lvl2Stream.Seek(1024L * m_totalLvl2BlocksCount, SeekOrigin.Begin);
            bool ret = GetRawFileBlockCount();
            return ret;
        }

        /// <summary>
        /// Works out m_rawDataBlocksCount from the raw file alone, judging a block used when the
        /// 5-byte zone at its start is not marked with 0xFF. It returns false when the length is
        /// not a whole number of 1024-byte blocks or the used/free pattern is inconsistent. On
        /// success the stream is left at the end of the used blocks.
        /// </summary>
        private bool GetRawFileBlockCount()
        {
            m_rawDataStream.Seek(0, SeekOrigin.Begin);

            // An unused zone at offset 0 means no raw block was ever written, so the count is 0
            // whatever the file length.
            if (m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff))
            {
                // if we dont have any lvl2 written, rawData should be truncated
                m_rawDataStream.Seek(0, SeekOrigin.Begin);
                m_rawDataBlocksCount = 0;
                return true;
            }

            Int64 rawdFileLen = m_rawDataStream.Length;
            // A length that is not a multiple of 1024 cannot be split into blocks, so loading
            // fails.
            if (0 != (rawdFileLen % REC_ID_BLOCK_SIZE))
            {
                return false;
            }
            Int64 initialGuessOfBlockCount = rawdFileLen / REC_ID_BLOCK_SIZE;
            // Checks the start of the last block. If it is in use, every block is taken, so the
            // count is the whole file length / 1024 and GrowFile is called to leave room for
            // appends.
            m_rawDataStream.Seek(-1024, SeekOrigin.End);
            if (!m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE, 0xff))
            {
                // the last block is in use: the file is full, grow it
                m_rawDataStream.Seek(0, SeekOrigin.End);
                m_rawDataStream.GrowFile();
                m_rawDataBlocksCount = initialGuessOfBlockCount;
                m_rawDataStream.Seek(1024 * m_rawDataBlocksCount, SeekOrigin.Begin);
                return true;
            }

            // now we know we have at least 1 block: perform a variation of binary search
            long leftIndex = 0;
            long rightIndex = initialGuessOfBlockCount - 1;
            long middleIndex = 0;
            while (leftIndex < rightIndex)
            {
                middleIndex = (leftIndex + rightIndex) / 2;
                m_rawDataStream.Seek(middleIndex * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                bool currLeft = m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff);
                m_rawDataStream.Seek(1024 - LVL2_POINTER_SIZE, SeekOrigin.Current);
                bool currRight = m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff);
                // if both ends of the block are used, the free area starts further right
                if (!currLeft && !currRight)
                {
                    leftIndex = middleIndex + 1;
                    continue;
                }
                else if (currLeft && currRight)
                {
                    rightIndex = middleIndex - 1;
                    continue;
                }
                else if (!currLeft && currRight)
                {
                    break;
                }
                else // currLeft && !currRight
                {
                    // basically, error
                    return false;
                }
            }
            // The loop only ends with leftIndex < rightIndex through the break, where middleIndex
            // is the partly filled block, so the count is middleIndex + 1.
            if (leftIndex < rightIndex)
            {
                m_rawDataBlocksCount = middleIndex + 1;
            }
            else
            {
                // The search narrowed to one candidate block. If it is free, the block before must
                // be used and the count is leftIndex. If it is used, its second zone must be free
                // and the count is leftIndex + 1.
                m_rawDataStream.Seek(leftIndex * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                if (m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff))
                {
                    m_rawDataStream.Seek((leftIndex - 1) * REC_ID_BLOCK_SIZE, SeekOrigin.Begin);
                    if (!m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff))
                    {
                        m_rawDataBlocksCount = leftIndex;
                    }
                    else
                    {
                        return false; // already filled one block before this one, he should be in a lvl2 file block
                    }
                }
                else
                {
                    m_rawDataStream.Seek(1024 - LVL2_POINTER_SIZE, SeekOrigin.Current);
                    if (m_rawDataStream.IsCurrentZoneMarked((byte)LVL2_POINTER_SIZE,0xff))
                    {
                        m_rawDataBlocksCount = leftIndex + 1;
                    }
                    else
                    {
                        return false; // already filled one block before this one, he should be in a lvl2 file block
                    }
                }
            }
            // Leaves the raw stream at the first free block, where WriteNewBlocks appends.
            m_rawDataStream.Seek(1024 * m_rawDataBlocksCount, SeekOrigin.Begin);
            
            return true;
        }

        /// <summary>
        /// Groups the pairs by key, keeping each key's values in their input order, and inserts one
        /// key at a time. Duplicate pairs are stored twice. If a key fails, false is returned at
        /// once: earlier keys' writes stay in place and the streams are not flushed on that path.
        /// </summary>
        public override bool InsertValues(List<KeyValuePair<uint, long>> values, TransactionLog crtTransactionLog = null)
        {
            lock (this)
            {
                // An empty batch returns true without touching the streams.
                if (values.Count == 0)
                    return true;

                // according to the values key,value pair we make it a key, list(value) pair
                Dictionary<uint, List<long>> valuesPerKey = new Dictionary<uint, List<long>>();
                foreach (KeyValuePair<uint, long> pair in values)
                {
                    if (valuesPerKey.ContainsKey(pair.Key))
                    {
                        valuesPerKey[pair.Key].Add(pair.Value);
                    }
                    else
                    {
                        List<long> newIdList = new List<long>();
                        newIdList.Add(pair.Value);
                        valuesPerKey.Add(pair.Key, newIdList);
                    }
                }

                foreach (KeyValuePair<uint, List<long>> pair in valuesPerKey)
                {
                    if (!InsertValuesAtKey(pair.Key, pair.Value, crtTransactionLog))
                    {
                        return false;
                    }
                }

                // Flushes all three streams only after every key has been written.
                m_rawDataStream.Flush();
                m_lvl2Stream.Flush();
                m_keyStream.Flush();

                return true;
            }
        }

        /// <summary>
        /// Appends values to one key. It first computes how many go into the free slots of the
        /// key's last raw block, how many new raw blocks extend its last lvl2 block, and how many
        /// full and partial new lvl2 blocks are needed, then writes them in that order.
        /// </summary>
        private bool InsertValuesAtKey(uint key, List<long> values, TransactionLog crtTransactionLog = null)
        {
            int numOfValues = values.Count;
            if (numOfValues == 0)
                return true;
            // 0xFFFFFFFF ends the key file: a key of that value would hide every key after it
            if (0xFFFFFFFF == key)
                return false;

            // The undo record stores the count before the insert and the expected count after it,
            // and it is written before any data, so a failed or partial insert can be trimmed
            // back. For example, 100 existing IDs plus 50 new ones log 100 and 150.
            if (crtTransactionLog != null)
            {
                long keyCountBeforeInsert;
                if(GetRecordsCountForKey(key, out keyCountBeforeInsert))
                {
                    IndexKeyUndoInfo indexUndoInfo = new IndexKeyUndoInfo(key, keyCountBeforeInsert, keyCountBeforeInsert + numOfValues);
                    crtTransactionLog.WriteIndexKeyUndoInfo(indexUndoInfo); //transaction log exception must propagate to caller
                }
                else
                {
                    return false; //failed to obtain current count for key
                }
            }

            int recordsToCompleteLastRawBlock = 0;

            int completeBlocksInNewestLvl2Block = 0;

            int completeNewBlocksLastLvl2Block = 0;

            int recordsLeftForLastLvl2IncompleteRawBlock = 0;

            int completeLvl2BlocksCount = 0;

            int recordsLeftForNewestIncompleteRawBlock = 0;

            List<Lvl2Block> lvl2BlockList = null;
            Lvl2Block lastLvl2Block = null;
            // A key already in the map must own at least one lvl2 block. An empty list is refused
            // at the else branch below.
            if (m_keys.TryGetValue(key, out lvl2BlockList))
            {
                if (lvl2BlockList.Count > 0)
                {
                    lastLvl2Block = lvl2BlockList[lvl2BlockList.Count - 1];
                    if (!FillLvl2Content(lastLvl2Block))
                    {
                        return false;
                    }
                    // Free slots in the last raw block. For example, 200 used slots leave 4,
                    // capped at the number of values to insert.
                    recordsToCompleteLastRawBlock = LVL2_ENTRIES_PER_BLOCK - lastLvl2Block.m_lastRawBlockCount;
                    if (recordsToCompleteLastRawBlock > numOfValues)
                    {
                        recordsToCompleteLastRawBlock = numOfValues;
                    }
                    numOfValues -= recordsToCompleteLastRawBlock;
                    if (numOfValues > 0)
                    {
                        int availablesInCrtLvl2 = LVL2_ENTRIES_PER_BLOCK - lastLvl2Block.m_rawDataBlockIndexList.Count;
                        // The strict > sends an exact fit to the else branch. For example, 2 free
                        // pointer slots and 408 remaining values give 2 full new blocks and 0
                        // left, with no partial block.
                        if (availablesInCrtLvl2 * REC_IDS_PER_BLOCK > numOfValues)
                        { // everything left fits in the crt lvl2 block
                            // Worked example: the last raw block holds 200 IDs and 500 values are
                            // inserted. 4 complete it, and the remaining 496 give 2 full new raw
                            // blocks and 88 IDs in a third.
                            completeNewBlocksLastLvl2Block = numOfValues / REC_IDS_PER_BLOCK;
                            recordsLeftForLastLvl2IncompleteRawBlock = numOfValues % REC_IDS_PER_BLOCK;
                            numOfValues = 0;
                        }
                        else
                        {
                            // we will have to complete the crt Lvl2 block
                            completeNewBlocksLastLvl2Block = availablesInCrtLvl2;
                            numOfValues -= completeNewBlocksLastLvl2Block * REC_IDS_PER_BLOCK;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            //fill calculated values in the data structure
            if (numOfValues > 0)
            {
                int completeRawBlocksCount = numOfValues / REC_IDS_PER_BLOCK;
                recordsLeftForNewestIncompleteRawBlock = numOfValues % REC_IDS_PER_BLOCK;
                completeLvl2BlocksCount = completeRawBlocksCount / LVL2_ENTRIES_PER_BLOCK;
                completeBlocksInNewestLvl2Block = completeRawBlocksCount % LVL2_ENTRIES_PER_BLOCK;
            }

            if (lastLvl2Block != null)
            {
                // Loads the content again if it was released since the first call.
                // CompleteRawBlock needs the last raw block offset and its used count.
                if (!FillLvl2Content(lastLvl2Block))
                {
                    return false;
                }
                if (!CompleteRawBlock(ref lastLvl2Block, ref values, recordsToCompleteLastRawBlock))
                {
                    return false;
                }
            }

            // WriteNewBlocks takes the values from index recordsToCompleteLastRawBlock onward,
            // after the ones CompleteRawBlock has written.
            bool result = WriteNewBlocks(key, ref lastLvl2Block, recordsToCompleteLastRawBlock, completeNewBlocksLastLvl2Block, recordsLeftForLastLvl2IncompleteRawBlock, completeLvl2BlocksCount, completeBlocksInNewestLvl2Block, recordsLeftForNewestIncompleteRawBlock, ref values);

            // The loaded content of the last lvl2 block is dropped, so the next access rereads it
            // from disk. The block stays in m_filledBlocks.
            if (lastLvl2Block != null)
            {
                lastLvl2Block.m_lastRawBlockCount = -1;
                lastLvl2Block.m_rawDataBlockIndexList = null;
            }
            return result;
        }

        /// <summary>
        /// Writes the first recordsToCompleteLastRawBlock values into the free slots of the key's
        /// last raw block, in place. For example, a block at byte 3072 with 200 used slots gets 4
        /// IDs (20 bytes) written at byte 4072. A count of 0 writes nothing.
        /// </summary>
        private bool CompleteRawBlock(ref Lvl2Block lastLvl2Block, ref List<long> values, int recordsToCompleteLastRawBlock)
        {
            byte[] newBytesForLastRawBlock = new byte[recordsToCompleteLastRawBlock * LVL2_POINTER_SIZE];
            for (int i = 0; i < recordsToCompleteLastRawBlock; ++i)
            {
                
                byte[] newValue = BitConverter.GetBytes(values[i]);
                for (int j = 0; j < LVL2_POINTER_SIZE; ++j)
                {
                    newBytesForLastRawBlock[i*LVL2_POINTER_SIZE + j] = newValue[j];
                }
            }

            m_rawDataStream.Seek(lastLvl2Block.m_rawDataBlockIndexList[lastLvl2Block.m_rawDataBlockIndexList.Count - 1] + lastLvl2Block.m_lastRawBlockCount * LVL2_POINTER_SIZE, SeekOrigin.Begin);
            m_rawDataStream.Write(newBytesForLastRawBlock, 0, recordsToCompleteLastRawBlock * LVL2_POINTER_SIZE);
            // The updated count is what the first step of WriteNewBlocks replaces when it adds raw
            // blocks to this lvl2 block.
            lastLvl2Block.m_lastRawBlockCount += recordsToCompleteLastRawBlock;
            return true;
        }

        /// <summary>
        /// Appends every new raw block in one write at the end of the raw file. It then records
        /// them in three steps: pointers added to the existing last lvl2 block, full new lvl2
        /// blocks, and a partial newest lvl2 block. crtFileRawDataBlock walks through the new raw
        /// block numbers in that same order.
        /// </summary>
        private bool WriteNewBlocks(uint key, ref Lvl2Block lastLvl2Block, int recordsToCompleteLastRawBlock, int completeNewBlocksLastLvl2Block, int recordsLeftForLastLvl2IncompleteRawBlock, int completeLvl2BlocksCount, int completeBlocksInNewestLvl2Block, int recordsLeftForNewestIncompleteRawBlock, ref List<long> values)
        {
            // For the 500-value example this is 2 * 1024 + 1024 = 3072 bytes. For the 50000-ID new
            // key it is 208896 + 41 * 1024 + 1024 = 251904 bytes.
            int requiredTotalNewBytes = completeNewBlocksLastLvl2Block * REC_ID_BLOCK_SIZE +
                                     completeLvl2BlocksCount * RAW_FILE_SIZE_SPACE_PER_LVL2_COMPLETE_BLOCK +
                                     ((recordsLeftForLastLvl2IncompleteRawBlock > 0) ? REC_ID_BLOCK_SIZE : 0) +
                                     completeBlocksInNewestLvl2Block * REC_ID_BLOCK_SIZE +
                                     ((recordsLeftForNewestIncompleteRawBlock > 0) ? REC_ID_BLOCK_SIZE : 0);
            if (0 == requiredTotalNewBytes)
            {
                return true;
            }
            byte[] totalDataWrite = new byte[requiredTotalNewBytes];
            int i = 0;
            int j = 0;
            // Values are packed consecutively, and after every 204th one the four 0xFF reserved
            // bytes close the block at 1024. This works because only the last new raw block can be
            // partial: a partial block for the existing lvl2 block only arises when nothing spills
            // into new lvl2 blocks.
            for (int k = recordsToCompleteLastRawBlock; k < values.Count; ++k)
            {
                byte[] newValue = BitConverter.GetBytes(values[k]);
                int kK = 0;
                while (kK < LVL2_POINTER_SIZE)
                {
                    totalDataWrite[i++] = newValue[kK++];
                }
                ++j;

                if (j % REC_IDS_PER_BLOCK == 0)
                {
                    // if a new raw IDs blocks must be started, we have to close the current filled one
                    for (int pad = 0; pad < LVL2_BLOCK_RESERVED_ZONE_SIZE; ++pad)
                        totalDataWrite[i++] = 0xff;
                }
            }

            // The free slots of the final partial block and anything else not written stay 0xFF,
            // the marker that GetRawBlockCount and FillLvl2Content read as unused.
            while (i < requiredTotalNewBytes) // fill with 0xff for each incomplete zone
            {
                totalDataWrite[i++] = 0xff;
            }



            // The new raw blocks start at the first free block found at load time or counted
            // since.
            long crtFileRawDataBlock = m_rawDataBlocksCount;
            long CrtFilePos = crtFileRawDataBlock * REC_ID_BLOCK_SIZE;
            m_rawDataStream.Seek(CrtFilePos, SeekOrigin.Begin);
            m_rawDataStream.Write(totalDataWrite, 0, requiredTotalNewBytes);
            
            //first step: complete if needed the last lvl2 block
            if (completeNewBlocksLastLvl2Block > 0 ||
                recordsLeftForLastLvl2IncompleteRawBlock > 0)
            {
                int incompleteRecBlocks = completeNewBlocksLastLvl2Block;
                if (recordsLeftForLastLvl2IncompleteRawBlock > 0)
                    ++incompleteRecBlocks;

                byte[] bytesForLastLvl2Block = new byte[incompleteRecBlocks * LVL2_POINTER_SIZE];
                i = 0;
                while (i < incompleteRecBlocks)
                {
                    byte[] newValue = BitConverter.GetBytes(crtFileRawDataBlock);
                    int kK = 0;
                    while (kK < LVL2_POINTER_SIZE)
                    {
                        bytesForLastLvl2Block[i * LVL2_POINTER_SIZE + kK] = newValue[kK];
                        ++kK;
                    }
                    ++i;
                    ++crtFileRawDataBlock;
                }

                m_lvl2Stream.Seek(lastLvl2Block.m_lvl2BlockIndex * (long)LVL2_BLOCK_SIZE + lastLvl2Block.m_rawDataBlockIndexList.Count * LVL2_POINTER_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(bytesForLastLvl2Block, 0, incompleteRecBlocks * LVL2_POINTER_SIZE);

                i = 0;
                while (i < incompleteRecBlocks)
                {
                    lastLvl2Block.m_rawDataBlockIndexList.Add(CrtFilePos);
                    ++i;
                    CrtFilePos += REC_ID_BLOCK_SIZE;
                }

                // The last raw block count becomes the partial count, or 204 when the last new
                // block is full.
                if (recordsLeftForLastLvl2IncompleteRawBlock > 0)
                {
                    lastLvl2Block.m_lastRawBlockCount = recordsLeftForLastLvl2IncompleteRawBlock;
                }
                else
                {
                    lastLvl2Block.m_lastRawBlockCount = LVL2_ENTRIES_PER_BLOCK;
                }
            }


            // second step: fill completely new Lvl2Blocks if needed
            byte[] keyBytesForNewLvl2Blocks = BitConverter.GetBytes(key);

            // Each full lvl2 block gets 204 consecutive raw block numbers followed by four 0xFF
            // bytes, and one key entry. Both are written at index m_totalLvl2BlocksCount, after
            // the existing ones.
            if (completeLvl2BlocksCount > 0)
            {

                byte[] bytesForLvl2BlocksDataFile = new byte[completeLvl2BlocksCount * LVL2_BLOCK_SIZE];
                byte[] bytesForLvl2KeyFile = new byte[completeLvl2BlocksCount * KEY_TOTAL_SIZE];
                int dataFileCounter = 0;
                for (i = 0; i < completeLvl2BlocksCount; ++i)
                {
                    for (j = 0; j < LVL2_ENTRIES_PER_BLOCK; ++j)
                    {
                        byte[] newValue = BitConverter.GetBytes(crtFileRawDataBlock);
                        int kK = 0;
                        while (kK < LVL2_POINTER_SIZE)
                        {
                            bytesForLvl2BlocksDataFile[dataFileCounter++] = newValue[kK];
                            ++kK;
                        }
                        ++crtFileRawDataBlock;
                    }
                    for (int k = 0; k < LVL2_BLOCK_RESERVED_ZONE_SIZE; ++k)
                    {
                        bytesForLvl2BlocksDataFile[dataFileCounter++] = 0xff;
                    }
                    for (int k = 0; k < KEY_TOTAL_SIZE; ++k)
                    {
                        bytesForLvl2KeyFile[i * KEY_TOTAL_SIZE + k] = keyBytesForNewLvl2Blocks[k]; // we write multiple times the same value here: if we have 200 Lvl2 blocks we write 200 chunks of 4 bytes no problem
                    }
                }

                m_lvl2Stream.Seek(m_totalLvl2BlocksCount * (long)LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(bytesForLvl2BlocksDataFile, 0, completeLvl2BlocksCount * LVL2_BLOCK_SIZE);
                m_keyStream.Seek(m_totalLvl2BlocksCount * (long)KEY_TOTAL_SIZE, SeekOrigin.Begin);
                m_keyStream.Write(bytesForLvl2KeyFile, 0, completeLvl2BlocksCount * KEY_TOTAL_SIZE);

                

                List<Lvl2Block> lvl2Blocks;
                if (!m_keys.ContainsKey(key))
                {
                    lvl2Blocks = new List<Lvl2Block>();
                    m_keys[key] = lvl2Blocks;
                }
                else
                {
                    lvl2Blocks = m_keys[key];
                }
                for (uint kK = 0; kK < completeLvl2BlocksCount; ++kK)
                {
                    // New Lvl2Block objects are added without loaded content. FillLvl2Content
                    // reads them from disk when they are first used.
                    lvl2Blocks.Add(new Lvl2Block(m_totalLvl2BlocksCount + kK));
                }

                m_totalLvl2BlocksCount += (uint)completeLvl2BlocksCount;
            }

            //third step: fill newest Lvl2 block that must be created
            if (completeBlocksInNewestLvl2Block > 0 ||
                recordsLeftForNewestIncompleteRawBlock > 0)
            {
                int incompleteRecBlocks = completeBlocksInNewestLvl2Block;
                if (recordsLeftForNewestIncompleteRawBlock > 0)
                    ++incompleteRecBlocks;
                byte[] bytesForLastLvl2Block = new byte[incompleteRecBlocks * LVL2_POINTER_SIZE];
                i = 0;
                while (i < incompleteRecBlocks)
                {
                    byte[] newValue = BitConverter.GetBytes(crtFileRawDataBlock);
                    int kK = 0;
                    while (kK < LVL2_POINTER_SIZE)
                    {
                        bytesForLastLvl2Block[i * LVL2_POINTER_SIZE + kK] = newValue[kK];
                        ++kK;
                    }
                    ++i;
                    ++crtFileRawDataBlock;
                }

                m_lvl2Stream.Seek(m_totalLvl2BlocksCount * (long)LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                m_lvl2Stream.Write(bytesForLastLvl2Block, 0, incompleteRecBlocks * LVL2_POINTER_SIZE);
                m_keyStream.Seek(m_totalLvl2BlocksCount * (long)KEY_TOTAL_SIZE, SeekOrigin.Begin);
                m_keyStream.Write(keyBytesForNewLvl2Blocks, 0, KEY_TOTAL_SIZE);

                List<Lvl2Block> lvl2Blocks;
                if (!m_keys.ContainsKey(key))
                {
                    lvl2Blocks = new List<Lvl2Block>();
                    m_keys[key] = lvl2Blocks;
                }
                else
                {
                    lvl2Blocks = m_keys[key];
                }

                lvl2Blocks.Add(new Lvl2Block(m_totalLvl2BlocksCount));
                ++m_totalLvl2BlocksCount;
            }

            // requiredTotalNewBytes is always a whole number of blocks, for example 3072 / 1024 =
            // 3.
            m_rawDataBlocksCount += requiredTotalNewBytes / REC_ID_BLOCK_SIZE;
            return true;
        }

        #region rolling back transactions logic, routines
        /// <summary>
        /// Rolls keys back to the counts in the undo records, stopping at the first record that
        /// fails, and flushes the streams only when all succeed. An empty list returns true at
        /// once.
        /// </summary>
        public override bool UndoInsert(List<IndexKeyUndoInfo> undoInfo)
        {
            lock (this)
            {
                if (0 == undoInfo.Count)
                    return true; //nothing to do

                LANDETROLog.LogInfo("Rolling back index data for {0} keys.", undoInfo.Count);

                // One 1024-byte 0xFF buffer is reused to clear raw slots, lvl2 pointers and key
                // entries. Every write takes a prefix of it.
                byte[] clearBlock = new byte[REC_ID_BLOCK_SIZE];
                int i = 0;
                while(i < REC_ID_BLOCK_SIZE)
                {
                    clearBlock[i++] = 0xFF;
                }

                foreach (IndexKeyUndoInfo keyUndoInfo in undoInfo)
                {
                    if(!UndoInsertAtKey(keyUndoInfo, clearBlock))
                    {
                        return false;
                    }
                }

                m_rawDataStream.Flush();
                m_lvl2Stream.Flush();
                m_keyStream.Flush();

                return true;
            }
        }

        /// <summary>
        /// Trims one key back to previousKeyCount. The current count must lie between
        /// previousKeyCount and maxKeyCountBeforeUndo. For example, previous 100, max 150 and
        /// current 150 remove the last 50 IDs. A current count below the max, meaning a partial
        /// insert, only logs a warning.
        /// </summary>
        private bool UndoInsertAtKey(IndexKeyUndoInfo undoKeyInfo, byte[] clearBlock)
        {
            uint key = undoKeyInfo.key;
            long keyCountAfterUndo = undoKeyInfo.previousKeyCount;
            long keyMaxCountBeforeUndo = undoKeyInfo.maxKeyCountBeforeUndo;

            // A record whose target count exceeds its own maximum is inconsistent, so nothing is
            // changed.
            if (keyMaxCountBeforeUndo < keyCountAfterUndo)
            {
                LANDETROLog.LogError("Wrong undo index data for key {0}. Indicated to truncate until count is {1}, while max key count allowed to proceed with undo is {2}.", key, keyCountAfterUndo, keyMaxCountBeforeUndo);
                return false;
            }

            List<Lvl2Block> lvl2BlockList = null;
            if (m_keys.TryGetValue(key, out lvl2BlockList))
            {
                long currentCountBeforeUndo;
                if (GetRecordsCountForKey(key, out currentCountBeforeUndo))
                {
                    if (currentCountBeforeUndo < keyCountAfterUndo)
                    {
                        LANDETROLog.LogError("Request to truncate index for key {0} was inconsistent. Current key count is {1}, while requested count is {2}.", key, currentCountBeforeUndo, keyCountAfterUndo);
                        return false;
                    }
                    else if (currentCountBeforeUndo > keyMaxCountBeforeUndo)
                    {
                        LANDETROLog.LogError("Request to truncate index for key {0} was inconsistent. Current key count is {1}, while max key count allowed to proceed with undo is {2}.", key, currentCountBeforeUndo, keyMaxCountBeforeUndo);
                        return false;
                    }
                    else if (currentCountBeforeUndo < keyMaxCountBeforeUndo)
                    {
                        LANDETROLog.LogWarning("Not all record IDs were written for key {0}. Expected {1}, reverting from {2} to {3}.", key, keyMaxCountBeforeUndo, currentCountBeforeUndo, keyCountAfterUndo);
                    }
                    else if (currentCountBeforeUndo == keyCountAfterUndo)
                    {
                        // When the key is already at the target count, totalToUndo is 0 and the
                        // loop below does nothing.
                        LANDETROLog.LogWarning("Index data for key {0} was already rolled back to count {1}.", key, currentCountBeforeUndo);
                    }

                    long totalToUndo = currentCountBeforeUndo - keyCountAfterUndo;
                    // Each pass removes IDs from the key's last raw block only, so large rollbacks
                    // walk backwards block by block.
                    while (totalToUndo > 0)
                    {
                        if (lvl2BlockList.Count > 0)
                        {
                            if (!UndoLastRawBlock(key, lvl2BlockList, ref totalToUndo, clearBlock))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            LANDETROLog.LogError("Unexpected empty block list when eliminating ids from index at key {0}.", key);
                            return false;
                        }
                    }
                }
                else
                {
                    LANDETROLog.LogError("Could not obtain record count for key {0} on undo insert.", key);
                    return false; // failed to obtain record count
                }
            }
            else
            {
                // A missing key is only acceptable when the rollback target is 0, the state after
                // a rollback that removed the key entirely.
                if (keyCountAfterUndo > 0)
                {
                    LANDETROLog.LogError("Request to undo index insert on an unexisting key {0} was made.", key);
                    return false;
                }
                else
                {
                    LANDETROLog.LogWarning("Key {0} already eliminated from index. Ignore and continue with rollback.", key);
                }
            }

            return true;
        }

        /// <summary>
        /// Removes up to totalToUndo IDs from the end of the key's newest raw block and lowers
        /// totalToUndo by the number removed. A whole block is cleared when totalToUndo is at least
        /// its used count.
        /// </summary>
        private bool UndoLastRawBlock(uint key, List<Lvl2Block> lvl2BlockList, ref long totalToUndo, byte[] clearBlock)
        {
            Lvl2Block lvl2Block = lvl2BlockList[lvl2BlockList.Count - 1];

            if (!FillLvl2Content(lvl2Block))
            {
                LANDETROLog.LogError("Failed to load lvl2 block for key {0}.", key);
                return false;
            }

            // Partial case. For example, with 120 used slots and 50 to undo, slots 70 to 119 (250
            // bytes) are set to 0xFF and the count becomes 70.
            if (totalToUndo < lvl2Block.m_lastRawBlockCount)
            {
                //partially truncate the last raw block
                m_rawDataStream.Seek(lvl2Block.m_rawDataBlockIndexList[lvl2Block.m_rawDataBlockIndexList.Count - 1] + ((lvl2Block.m_lastRawBlockCount - totalToUndo) * LVL2_POINTER_SIZE), SeekOrigin.Begin);
                m_rawDataStream.Write(clearBlock, 0, (int)totalToUndo * LVL2_POINTER_SIZE);
                
                lvl2Block.m_lastRawBlockCount -= (int)totalToUndo;

                totalToUndo = 0;
            }
            else
            {
                //completely eliminate last raw block and update dependant lvl2 block
                m_rawDataStream.Seek(lvl2Block.m_rawDataBlockIndexList[lvl2Block.m_rawDataBlockIndexList.Count - 1], SeekOrigin.Begin);
                // Whole-block case, including an exact match such as undoing 120 of 120. The raw
                // block and its 5-byte pointer in the lvl2 block are both cleared.
                m_rawDataStream.Write(clearBlock, 0, REC_ID_BLOCK_SIZE);

                m_lvl2Stream.Seek(lvl2Block.m_lvl2BlockIndex * (long)LVL2_BLOCK_SIZE + ((lvl2Block.m_rawDataBlockIndexList.Count - 1) * LVL2_POINTER_SIZE), SeekOrigin.Begin);
                m_lvl2Stream.Write(clearBlock, 0, LVL2_POINTER_SIZE);

                totalToUndo -= lvl2Block.m_lastRawBlockCount;

                --m_rawDataBlocksCount;

                lvl2Block.m_rawDataBlockIndexList.RemoveAt(lvl2Block.m_rawDataBlockIndexList.Count - 1);
                // After the last raw block is removed, the new last one of this lvl2 block is
                // full, since only the newest raw block of a lvl2 block can be partial.
                lvl2Block.m_lastRawBlockCount = LVL2_ENTRIES_PER_BLOCK;

                // A lvl2 block with no raw blocks left loses its key entry, which is cleared to
                // 0xFF, and its place in the key's list. The key leaves the map once its list is
                // empty.
                if (0 == lvl2Block.m_rawDataBlockIndexList.Count)
                {
                    //update to dependant lvl2 pointer in key file and eliminate lvl2 block
                    m_keyStream.Seek(lvl2Block.m_lvl2BlockIndex * (long)KEY_TOTAL_SIZE, SeekOrigin.Begin);
                    m_keyStream.Write(clearBlock, 0, KEY_TOTAL_SIZE);

                    lvl2BlockList.RemoveAt(lvl2BlockList.Count - 1);
                    --m_totalLvl2BlocksCount;

                    if (0 == lvl2BlockList.Count)
                    {
                        m_keys.Remove(key);
                    }
                }
            }

            return true;
        }
        #endregion 

        // loads the raw data block pointers of a lvl2 block and the record count of its last raw data block
        // loaded blocks are kept in a queue; the oldest ones are released when the queue grows too big
        private bool FillLvl2Content(Lvl2Block lvl2Info)
        {
            // A null list means not loaded: never loaded, or released by eviction or by
            // InsertValuesAtKey. Loaded content is returned as is.
            if (lvl2Info.m_rawDataBlockIndexList == null)
            {
                int i;
                bool result = true;
                lvl2Info.m_rawDataBlockIndexList = new List<long>(LVL2_ENTRIES_PER_BLOCK);
                m_lvl2Stream.Seek(lvl2Info.m_lvl2BlockIndex * (long)LVL2_BLOCK_SIZE, SeekOrigin.Begin);
                byte[] buffer = new byte[LVL2_BLOCK_SIZE];
                int readCount = m_lvl2Stream.Read(buffer, 0, LVL2_BLOCK_SIZE);
                // A short read, for example a block index past the end of the lvl2 file, fails the
                // load. The empty list assigned above stays on the block.
                if (readCount < LVL2_BLOCK_SIZE)
                {
                    return false;
                }
                // Decodes up to 204 pointers and stops at the first all-0xFF one. For example,
                // bytes 0A 00 00 00 00 decode to block 10, which is stored as byte offset 10240.
                for (i = 0; i < LVL2_ENTRIES_PER_BLOCK; ++i) // 5 bytes sliding windows
                {
                    Int64 value = 0;
                    bool allFF = true;
                    for (int j = 0; j < LVL2_POINTER_SIZE; ++j)
                    {
                        byte currByte = buffer[i * LVL2_POINTER_SIZE + j]; // little-endian: the first byte is the least significant
                        value += ((Int64)currByte) << (j * 8);

                        if (0xff != currByte)
                        {
                            allFF = false;
                        }
                    }
                    if (allFF)
                    {
                        break;
                    }
                    else
                    {
                        lvl2Info.m_rawDataBlockIndexList.Add(value * REC_ID_BLOCK_SIZE);
                    }
                }
                // Only the last raw block can be partial, so only it is scanned for its used
                // count. A block with no pointers leaves m_lastRawBlockCount unchanged.
                if (lvl2Info.m_rawDataBlockIndexList.Count > 0)
                {
                    result = GetRawBlockCount(lvl2Info.m_rawDataBlockIndexList[lvl2Info.m_rawDataBlockIndexList.Count - 1], out lvl2Info.m_lastRawBlockCount);
                }

                m_filledBlocks.Enqueue(lvl2Info);
                // release the oldest loaded blocks when too many are cached
                if (m_filledBlocks.Count > 524288)
                {
                    for (int j = 0; j < 10240; ++j)//eweryTime we deque 2% of the total cached
                    {
                        Lvl2Block ttlLvl2InfoBlock = m_filledBlocks.Dequeue();
                        if (lvl2Info != ttlLvl2InfoBlock) // the block just loaded is never released
                        {
                            ttlLvl2InfoBlock.m_lastRawBlockCount = -1;
                            ttlLvl2InfoBlock.m_rawDataBlockIndexList = null;
                        }
                    }
                }

                return result;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Counts the used slots at the start of a raw block, up to 204, stopping at the first slot
        /// whose 5 bytes are all 0xFF. A record ID of 0xFFFFFFFFFF would therefore read as an empty
        /// slot.
        /// </summary>
        private bool GetRawBlockCount(long rawFileOffset, out int blockCount)
        {
            blockCount = 0;
            m_rawDataStream.Seek(rawFileOffset, SeekOrigin.Begin);
            byte[] buffer = new byte[REC_ID_BLOCK_SIZE];
            int readCount = m_rawDataStream.Read(buffer, 0, REC_ID_BLOCK_SIZE);
            // A raw block that cannot be read in full makes the count, and the caller's load,
            // fail.
            if (readCount < REC_ID_BLOCK_SIZE)
            {
                return false;
            }
            while (blockCount < LVL2_ENTRIES_PER_BLOCK)
            {
                bool allFF = true;
                for (int j = 0; j < LVL2_POINTER_SIZE; ++j)
                {
                    if (0xff != buffer[blockCount * LVL2_POINTER_SIZE + j])
                    {
                        allFF = false;
                        break;
                    }
                }
                if (allFF)
                {
                    break;
                }
                else
                {
                    ++blockCount;
                }
            }

            return true;
        }

        // recordsCount is 0 if the key is not found
        public override bool GetRecordsCountForKey(uint key, out long recordsCount)
        {
            // Every lvl2 block of a key except the last holds 41616 IDs, and in the last one every
            // raw block except the last holds 204. For example, 3 lvl2 blocks with the last
            // holding 5 raw blocks and 17 IDs in the final one give 2 * 41616 + 4 * 204 + 17 =
            // 84065.
            lock (this)
            {
                recordsCount = 0;
                List<Lvl2Block> lvl2BlockList;
                if (m_keys.TryGetValue(key, out lvl2BlockList))
                {
                    int n = lvl2BlockList.Count;
                    if (n > 0)
                    {
                        recordsCount += (n - 1) * REC_IDS_PER_LVL2_BLOCK;
                        // Loading the last lvl2 block is the only step that can fail here. An
                        // unknown key returns true with a count of 0.
                        if (!FillLvl2Content(lvl2BlockList[n - 1]))
                        {
                            return false;
                        }
                        int completeRawBlocks = lvl2BlockList[n - 1].m_rawDataBlockIndexList.Count;
                        if (completeRawBlocks > 0)
                        {
                            recordsCount += (completeRawBlocks - 1) * REC_IDS_PER_BLOCK;
                            recordsCount += lvl2BlockList[n - 1].m_lastRawBlockCount;
                        }
                    }
                }
            }
            return true;
        }

        #region binary data file to crawRecord Id stream and record pull-back function logic
        // bit field is logic AND with current value at key
        internal override void BitFieldToRecordStreamForKey(ref BitFieldEx bitField, uint key, Index3File index3Stream,
                                                            int pseudoRowSize,
                                                            DQueryProgressNode recordsProcessedProgress, long totalRowCount,
                                                            ref long crtProcessedRecords,
                                                            ref List<KeyValuePair<uint, long>> valuesToInsert,
                                                            ref long insertedRecords)
        {
            // For every ID of the key whose pseudo row (ID / pseudoRowSize) has its bit set, adds
            // the pair (key, ID) to valuesToInsert and clears that bit. Each pseudo row is
            // therefore taken at most once: with pseudoRowSize 4, IDs 8 to 11 all map to bit 2 and
            // only the first one met is emitted. Progress is reported after each lvl2 block.
            lock (this)
            {
                long keyRecordCount;
                if (!GetRecordsCountForKey(key, out keyRecordCount))
                {
                    LANDETROLog.LogError("Failed to get record count for key {0}.", key);
                    return;
                }
                // A key with no IDs, or an unknown key, leaves the bit field and the pending
                // values untouched.
                if (keyRecordCount <= 0)
                {
                    return;
                }

                List<Lvl2Block> lvl2BlockList = null;
                if (m_keys.TryGetValue(key, out lvl2BlockList))
                {
                    // All blocks are loaded first so any load failure stops the method before the
                    // bit field is changed.
                    for(int i=0; i< lvl2BlockList.Count;++i)
                    {
                        Lvl2Block lvl2Block = lvl2BlockList[i];
                        if (!FillLvl2Content(lvl2Block))
                        {
                            LANDETROLog.LogError("Failed to fill lvl2 content for key {0}.", key);
                            return;
                        }
                    }

                    for(int i=0; i<lvl2BlockList.Count - 1; ++i)
                    {
                        // a block that a later load released is loaded again
                        if (!FillLvl2Content(lvl2BlockList[i]))
                            return;
                        foreach (long rawBlockIndex in lvl2BlockList[i].m_rawDataBlockIndexList)
                        {
                            IntersectRawBlockWithBitField(key, rawBlockIndex,
                                                           REC_IDS_PER_BLOCK, ref bitField, index3Stream,
                                                           ref valuesToInsert, false,
                                                           pseudoRowSize, ref insertedRecords);
                                                            
                        }

                        // Every lvl2 block except the last is full, so progress grows by its raw
                        // block count * 204.
                        crtProcessedRecords += lvl2BlockList[i].m_rawDataBlockIndexList.Count * REC_IDS_PER_BLOCK;
                        string recordsProcessedProgressMessage = crtProcessedRecords.ToString() + " out of " +
                                                                 totalRowCount.ToString() + " records ID were processed.";
                        recordsProcessedProgress.SetProgress(totalRowCount > 0 ? (double)crtProcessedRecords/totalRowCount : 0,
                                                             recordsProcessedProgressMessage);
                        recordsProcessedProgress.SetFetchRecordsCompletedCount((uint)crtProcessedRecords);
                    }

                    Lvl2Block lastLvl2Block = lvl2BlockList[lvl2BlockList.Count - 1];
                    if (!FillLvl2Content(lastLvl2Block))
                        return;
                    List<long> lastLvl2BlockRawDataBlockIndexList = lastLvl2Block.m_rawDataBlockIndexList;
                    for (int i = 0; i < lastLvl2BlockRawDataBlockIndexList.Count - 1; ++i)
                    {
                        IntersectRawBlockWithBitField(key, lastLvl2BlockRawDataBlockIndexList[i], REC_IDS_PER_BLOCK, ref bitField, index3Stream, ref valuesToInsert, false, 
                                                             pseudoRowSize, ref insertedRecords);
                    }
                    // The final raw block holds only m_lastRawBlockCount IDs. Passing true flushes
                    // the pending values once the whole key has been processed.
                    IntersectRawBlockWithBitField(key, lastLvl2BlockRawDataBlockIndexList[lastLvl2BlockRawDataBlockIndexList.Count - 1], lastLvl2Block.m_lastRawBlockCount, ref bitField, index3Stream, ref valuesToInsert, true, 
                                                         pseudoRowSize, ref insertedRecords);

                    crtProcessedRecords += ((lastLvl2BlockRawDataBlockIndexList.Count - 1) * REC_IDS_PER_BLOCK + lastLvl2Block.m_lastRawBlockCount);
                    string lastRecordsProcessedProgressMessage = crtProcessedRecords.ToString() + " out of " + totalRowCount.ToString() + " records ID were processed.";
                    recordsProcessedProgress.SetProgress(totalRowCount > 0 ? (double)crtProcessedRecords/totalRowCount : 0, lastRecordsProcessedProgressMessage);
                    recordsProcessedProgress.SetFetchRecordsCompletedCount((uint)crtProcessedRecords);
                }
            }
        }

        /// <summary>
        /// Returns all IDs of the key in insertion order. Full raw blocks are read whole, and the
        /// last raw block only up to its used count. An unknown key or a count of 0 gives an empty
        /// list and true.
        /// </summary>
        public override bool GetRecordsForKey(uint key, out List<long> recordIDs)
        {
            lock (this)
            {
                recordIDs = null;
                long keyCount;
                if (!GetRecordsCountForKey(key, out keyCount))
                {
                    return false;
                }
                // get the lvl2 block
                recordIDs = new List<long>((int)keyCount);
                if (0 == keyCount)
                {
                    return true;
                }

                List<Lvl2Block> lvl2BlockList = null;
                if (m_keys.TryGetValue(key, out lvl2BlockList))
                {
                    for(int i=0; i< lvl2BlockList.Count;++i)
                    {
                        Lvl2Block lvl2Block = lvl2BlockList[i];
                        if (!FillLvl2Content(lvl2Block))
                        {
                            return false;
                        }
                    }
                    // Every lvl2 block but the last is full, so each of its raw blocks is read as
                    // 204 IDs.
                    for (int i = 0; i < lvl2BlockList.Count - 1; ++i)
                    {
                        foreach (long rawBlockIndex in lvl2BlockList[i].m_rawDataBlockIndexList)
                        {
                            if (!ReadFromRawBlock(rawBlockIndex, 0, REC_IDS_PER_BLOCK, ref recordIDs))
                            {
                                return false;
                            }
                        }
                    }

                    Lvl2Block lastLvl2Block = lvl2BlockList[lvl2BlockList.Count - 1];
                    if (!FillLvl2Content(lastLvl2Block))
                        return;
                    List<long> lastLvl2BlockRawDataBlockIndexList = lastLvl2Block.m_rawDataBlockIndexList;
                    for (int i = 0; i < lastLvl2BlockRawDataBlockIndexList.Count - 1; ++i)
                    {
                        if (!ReadFromRawBlock(lastLvl2BlockRawDataBlockIndexList[i], 0, REC_IDS_PER_BLOCK, ref recordIDs))
                        {
                            return false;
                        }
                    }

                    return ReadFromRawBlock(lastLvl2BlockRawDataBlockIndexList[lastLvl2BlockRawDataBlockIndexList.Count - 1], 0, lastLvl2Block.m_lastRawBlockCount, ref recordIDs);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns up to count IDs starting at position offset in the key's insertion order. An
        /// offset at or past the end gives an empty list and true, and a negative offset returns
        /// false.
        /// </summary>
        public override bool GetRecordsForKey(uint key, long offset, long count, out List<long> recordIDs)
        {
            lock (this)
            {
                recordIDs = null;
                if (offset < 0)
                {
                    return false;
                }

                long keyCount;
                if (!GetRecordsCountForKey(key, out keyCount))
                {
                    return false;
                }

                // For example, 1000 IDs with offset 950 and count 100 give 50.
                long keyCountAvalable = Math.Min(keyCount - offset, count);
                if (keyCountAvalable <= 0)
                {
                    recordIDs = new List<long>(0);
                    return true;
                }

                recordIDs = new List<long>((int)keyCountAvalable);



                // The offset is split into a lvl2 block, a raw block within it and a slot within
                // that. For example, 42000 gives lvl2 block 1 and remainder 384, which is raw
                // block 1, slot 180.
                long lvl2Index = offset / REC_IDS_PER_LVL2_BLOCK;
                long rawBlockIndex = (offset % REC_IDS_PER_LVL2_BLOCK) / LVL2_ENTRIES_PER_BLOCK;
                long recordIndex = (offset % REC_IDS_PER_LVL2_BLOCK) % LVL2_ENTRIES_PER_BLOCK;

                long totalToRead = keyCountAvalable;

                List<Lvl2Block> lvl2BlockList = null;
                if (m_keys.TryGetValue(key, out lvl2BlockList))
                {
                    if (lvl2Index >= lvl2BlockList.Count)
                    {
                        return false;
                    }

                    // crtRawBlockIndex holds the start slot within the first raw block, and
                    // crtRecordIndex the start raw block within the first lvl2 block. Both reset
                    // to 0 after their first use, so later blocks are read from the start.
                    int crtRawBlockIndex = (int)recordIndex;
                    int crtRecordIndex = (int)rawBlockIndex;
                    for (int i = (int)lvl2Index; i < lvl2BlockList.Count; ++i)
                    {
                        Lvl2Block lvl2Block = lvl2BlockList[i];
                        if (!FillLvl2Content(lvl2Block))
                        {
                            return false;
                        }
                        List<long> currRawBlockList = lvl2Block.m_rawDataBlockIndexList;

                        for (int j = crtRecordIndex; j < currRawBlockList.Count; ++j)
                        {
                            // Each raw block gives at most 204 minus the start slot, capped by
                            // what is still to read, so the partial last raw block is never read
                            // past the requested total.
                            long currRecordCountToRead = LVL2_ENTRIES_PER_BLOCK - crtRawBlockIndex;
                            if (currRecordCountToRead > totalToRead)
                            {
                                currRecordCountToRead = totalToRead;
                            }
                            if (!ReadFromRawBlock(currRawBlockList[j], crtRawBlockIndex , currRecordCountToRead, ref recordIDs))
                            {
                                return false;
                            }

                            totalToRead -= currRecordCountToRead;
                            
                            crtRawBlockIndex = 0;
                            if (totalToRead <= 0)
                            {
                                break;
                            }
                        }
                        crtRecordIndex = 0;

                        if (totalToRead <= 0)
                        {
                            break;
                        }
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes recCount 5-byte little-endian IDs starting at slot startRecord of the raw block
        /// at the given byte offset and appends them to recordIDs.
        /// </summary>
        private bool ReadFromRawBlock(long rawBlockFilePointer, int startRecord, long recCount, ref List<long> recordIDs)
        {
            m_rawDataStream.Seek(rawBlockFilePointer + startRecord * LVL2_POINTER_SIZE, SeekOrigin.Begin);
            int byteCount = (int)(recCount) * LVL2_POINTER_SIZE;
            byte[] totalDataRead = new byte[byteCount];
            m_rawDataStream.Read(totalDataRead, 0, byteCount);

            for (int i = 0; i < recCount; ++i)
            {
                long val = 0;
                for (int j = 0; j < LVL2_POINTER_SIZE; ++j)
                {
                    byte currByte = totalDataRead[i * LVL2_POINTER_SIZE + j];
                    val += ((Int64)currByte) << (j * 8);
                }
                recordIDs.Add(val);
            }
            return true;
        }

        /// <summary>
        /// Decodes the first recFromRawBlockCount IDs of one raw block and keeps those whose
        /// pseudo-row bit is set, clearing the bit as each one is taken.
        /// </summary>
        private void IntersectRawBlockWithBitField(uint key, long rawBlockFilePointer, int recFromRawBlockCount,
                                                    ref BitFieldEx bitField, Index3File index3Stream,
                                                    ref List<KeyValuePair<uint, long>> valuesToInsert,
                                                    bool emptyBufOnExit, int pseudoRowSize, ref long insertedRecords)
        {
            if (recFromRawBlockCount <= 0) // atention: for negative values we can have an exception throw (new elem insert in bitstream)
            {
                return;
            }
            m_rawDataStream.Seek(rawBlockFilePointer, SeekOrigin.Begin);
            int byteCount = recFromRawBlockCount * LVL2_POINTER_SIZE;
            byte[] totalDataRead = new byte[byteCount];
            m_rawDataStream.Read(totalDataRead, 0, byteCount);

            // If the pending list's capacity cannot take this block's IDs, the pending values are
            // handed to InsertPendingValues before any are added.
            if (valuesToInsert.Capacity < valuesToInsert.Count + byteCount / LVL2_POINTER_SIZE)
            {
                InsertPendingValues(index3Stream, valuesToInsert, bitField, pseudoRowSize, ref insertedRecords);
            }

            for (int i = 0; i < recFromRawBlockCount; ++i)
            {
                long val = 0;
                int iTimesLVL2_POINTER_SIZE = i * LVL2_POINTER_SIZE;
                for (int j = 0; j < LVL2_POINTER_SIZE; ++j)
                {
                    val += ((Int64)totalDataRead[iTimesLVL2_POINTER_SIZE + j]) << (j * 8);
                }

                // Integer division maps IDs to pseudo rows. For example, with pseudoRowSize 4, ID
                // 10 maps to bit 2.
                long valDivByPseudoRowSize = val / pseudoRowSize;
                
                if (bitField.Get(valDivByPseudoRowSize))
                {
                    valuesToInsert.Add(new KeyValuePair<uint, long>(key, val));
                    bitField.Set(valDivByPseudoRowSize, false);
                }
            }

            if (emptyBufOnExit)
            {
                InsertPendingValues(index3Stream, valuesToInsert, bitField, pseudoRowSize, ref insertedRecords);
            }
        }
#endregion

        /// <summary>
        /// Returns the keys that currently own at least one lvl2 block, in the dictionary's
        /// enumeration order. Keys emptied by UndoInsert have been removed from the map and are not
        /// listed.
        /// </summary>
        public override void GetKeysList(out List<uint> keysList)
        {
            lock (this)
            {
                // iterate all lvl2 collections to find out keys
                keysList = new List<uint>(m_keys.Count);
                foreach (KeyValuePair<uint, List<Lvl2Block>> pair in m_keys)
                {
                    keysList.Add(pair.Key);
                }
            }
        }

        /// <summary>
        /// Sums the per-key counts from GetRecordsCountForKey, which loads the last lvl2 block of
        /// every key. Its success flag is not checked, so each key adds whatever count was
        /// computed.
        /// </summary>
        public override long GetTotalIDEntriesCount()
        {
            long ret = 0;
            lock (this)
            {
                foreach (KeyValuePair<uint, List<Lvl2Block>> pair in m_keys)
                {
                    long recordsCount;
                    this.GetRecordsCountForKey(pair.Key, out recordsCount);
                    ret += recordsCount;
                }
            }
            return ret;
        }
    }
}
