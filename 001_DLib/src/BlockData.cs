/*
 * Converts a list of 32-bit ids to a block's bytes and back. Each id takes 4 bytes in order, and a
 * slot of all 255 bytes ends the list when the block is not full. Capacity is the configured block
 * size divided by 4.
 */
using System;
using System.Collections.Generic;

namespace DLib
{
    public class BlockData
    {
        private List<uint> m_ids;

        public BlockData()
        {
            m_ids = new List<uint>();
        }

        public void FromByteArray(byte[] data)
        {
            int at = 0;

            Ids.Clear();
            // Reading stops at the terminator or after MaxIdCount ids, so a full block needs none;
            // data must hold 4 bytes for each slot read.
            for (uint i = 0; i < MaxIdCount; i++)
            {
                uint id = BitConverter.ToUInt32(data, at);
                at += 4;

                if (id == uint.MaxValue) return;
                Ids.Add(id);
            }
        }

        public byte[] ToByteArray()
        {
            byte[] data;
            // One slot more than the ids, for the terminator: 2 ids give 12 bytes, and bytes 8..11
            // keep the 255 fill. A full block has no room for the terminator and gets none.
            uint blockSize = (uint)(Math.Min(Ids.Count + 1, MaxIdCount) * 4);

            data = new byte[blockSize];

            uint to = (uint)(blockSize - 1);
            // Fills at most the last 9 bytes with 255 and then lets the ids overwrite the front,
            // so with no ids the single 4-byte slot stays all 255 and reads back as empty.
            for (long i = to; i > (long)to - 9 && i >= 0; i--) data[i] = 255;

            uint at = 0;
            for (int i = 0; i < Ids.Count; i++)
            {
                BitConverter.GetBytes(Ids[i]).CopyTo(data, at);
                at += 4;
            }

            return data;
        }

        public bool IsFull
        {
            get { return m_ids.Count == MaxIdCount; }
        }

        public bool IsEmpty
        {
            get { return m_ids.Count == 0; }
        }

        public uint MaxIdCount
        {
            get { return Params.Instance.BLOCK_SIZE / 4; }
        }

        public List<uint> Ids
        {
            get { return m_ids; }
        }
    }
}
