/*
 * Holds the value keys of one row. The first numFixedCols columns use an array indexed by column
 * number; the rest use a dictionary keyed by Int16 column number. GetMultipliedKeyForColumn
 * combines a column number and its value key into one uint key. Id and DynColValPos start at -1.
 */
using System;
using System.Collections.Generic;

namespace DLib
{
    namespace v2
    {
        [Serializable]
        public class PseudoRow
        {
            public PseudoRow(int numFixedCols)
            {
                m_fixedColsValKeys = new uint[numFixedCols];
            }

            public uint[] FixedColValKeys
            {
                get { return m_fixedColsValKeys; }
            }

            public Dictionary<Int16, uint> DynColValKeys
            {
                get { return m_dynColValKeys; }
            }

            public Int64 Id
            {
                get { return m_id; }
                set { m_id = value; }
            }

            public Int64 DynColValPos
            {
                get { return m_dynColValPos; }
                set { m_dynColValPos = value; }
            }

            /// <summary>
            /// A column number below the fixed count is read from the array, and any other from the
            /// dictionary. The result is colNo * KEY_MULTIPLIER + valKey. A dynamic column without
            /// an entry returns UInt32.MaxValue.
            /// </summary>
            public UInt32 GetMultipliedKeyForColumn(UInt32 colNo)
            {
                if (colNo < m_fixedColsValKeys.Length)
                    return (colNo * Const.KEY_MULTIPLIER) + m_fixedColsValKeys[colNo];

                uint valKey;
                // The cast matches the dictionary's Int16 key type.
                if (m_dynColValKeys.TryGetValue((Int16)colNo, out valKey))
                    return (colNo * Const.KEY_MULTIPLIER) + valKey;
                return UInt32.MaxValue;
            }

            uint[] m_fixedColsValKeys;
            Dictionary<Int16, uint> m_dynColValKeys = new Dictionary<Int16, uint>();
            /// <summary>
            /// -1 means not yet assigned, for both Id and DynColValPos.
            /// </summary>
            Int64 m_id = -1;
            Int64 m_dynColValPos = -1;
        }
    }
}
