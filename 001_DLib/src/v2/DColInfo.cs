/*
 * Describes one column: its name, type and subtype, its indexed, flat, virtual and dynamic flags,
 * its value count and its number. It carries a change flag. Setting Name, IsIndexed, IsFlat,
 * NumValues or Dynamic sets the flag. Setting Type, SubType, IsVirtual or Number does not.
 * ClearChangeFlag resets it.
 */
using System;

namespace DLib.v2
{
    /// <summary>
    /// Serialization copies every field, including the change flag.
    /// </summary>
    [Serializable]
    public class DColInfo
    {
        private bool m_isVirtual;
        bool m_isIndexed = false;
        bool m_isFlat = false;
        public bool IsIndexed
        {
            get { return m_isIndexed; }
            // The change is marked even when the new value equals the old one.
            set { MarkAsChanged(); m_isIndexed = value; }
        }
        public bool IsFlat
        {
            get { return m_isFlat; }
            set { MarkAsChanged(); m_isFlat = value; }
        }
        public bool IsVirtual
        {
            get { return m_isVirtual; }
            set { m_isVirtual = value; }
        }

        /// <summary>
        /// Refines Type; None is 0 and the other members follow as 1, 2 and 3.
        /// </summary>
        public enum SubTypeCode : int
        {
            None = 0,
            Date,
            Time,
            Flag,
        }

        bool m_isChanged = false;
        string m_name;

        public override string ToString()
        {
            return Name;
        }

        public string Name
        {
            get { return m_name; }
            set { MarkAsChanged(); m_name = value; }
        }

        /// <summary>
        /// A new column is a String column until Type is set.
        /// </summary>
        TypeCode m_type = TypeCode.String;

        public TypeCode Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        private SubTypeCode m_subType = SubTypeCode.None;
        public SubTypeCode SubType
        {
            get { return m_subType; }
            set { m_subType = value; }
        }

        uint m_numValues = 0;
        public uint NumValues
        {
            get { return m_numValues; }
            set { MarkAsChanged(); m_numValues = value; }
        }

        bool m_dynamic = false;
        public bool Dynamic
        {
            get { return m_dynamic; }
            set { MarkAsChanged(); m_dynamic = value; }
        }

        /// <summary>
        /// -1 until a number is assigned.
        /// </summary>
        int m_number = -1;
        public int Number
        {
            get { return m_number; }
            set { m_number = value; }
        }

        public bool IsChanged()
        {
            return m_isChanged;
        }

        public void MarkAsChanged()
        {
            m_isChanged = true;
        }

        public void ClearChangeFlag()
        {
            m_isChanged = false;
        }
    }
}
