/*
 * Holds per-row state for a DTable: one uint per fixed column, uint values keyed by short for
 * other columns, and two long positions set through properties.
 */
using System.Collections.Generic;
using DLib.v2;
namespace DLib
{
    public class PseudoRow
    {
        private uint[]   m_colValNo;
        private Dictionary<short, uint> m_dynColValNo = new Dictionary<short,uint>();
        /// <summary>
        /// Both positions stay -1 until a caller sets them.
        /// </summary>
        private long     m_id = -1;
        private long m_varColPos = -1;
        private DTable m_table;

        public PseudoRow(DTable table)
        {
            // Sized once from the table's fixed column count.
            m_colValNo = new uint[table.NumFixedCols];
            m_table = table;
        }

        public uint[]            ColValNo   { get{return m_colValNo;}      }
        public Dictionary<short, uint> DynColValNo { get { return m_dynColValNo; } }
        public long Id { set { m_id = value; } 
                       get { return m_id; } }
        public long VarColPos { set { m_varColPos = value; }
                                get { return m_varColPos; } }
    }
}
