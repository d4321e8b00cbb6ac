/*
 * Holds a level-two block index with a raw data block index list and a count, which start as null
 * and -1.
 */
using System.Collections.Generic;

namespace DLib.v2
{
    internal class Lvl2Block
    {
        public List<long> m_rawDataBlockIndexList = null;
        /// <summary>
        /// The only constructor overwrites this, so uint.MaxValue is never seen on a built
        /// instance.
        /// </summary>
        public uint m_lvl2BlockIndex = uint.MaxValue;
        public int m_lastRawBlockCount = -1;

        public Lvl2Block(uint lvl2Index)
        {
            m_lvl2BlockIndex = lvl2Index;
            m_rawDataBlockIndexList = null;
            m_lastRawBlockCount = -1;
        }
    }
}
