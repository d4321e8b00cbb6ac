using System;

namespace DLib
{
    /// <summary>
    /// This is a wrapper for information regarding a column of a table.
    /// It is used for sending information about a column to an application and XML-readers/writers.    
    /// </summary>
    public class DColInfo
    {
        /// <summary>
        /// Columns default to string, which is the type used for extra columns created at runtime.
        /// </summary>
        private System.TypeCode m_type = TypeCode.String;

        private bool   m_isIndexed;
        private bool   m_isFlat;
        private string m_name;
        private uint   m_numValues;
        private bool   m_isChanged;

        #region Properties

        /// <summary>
        /// True if this is a column over which there is an index.
        /// </summary>
        public bool IsIndexed
        {
            get { return m_isIndexed; }
            // Setting these properties marks the column as changed, except Type, which never sets
            // the flag.
            set { MarkAsChanged(); m_isIndexed = value; }
        }

        /// <summary>
        /// True if this is marked as a flat column.
        /// </summary>
        public bool IsFlat
        {
            get { return m_isFlat; }
            set { MarkAsChanged(); m_isFlat = value; }
        }

        /// <summary>
        /// Name of this column.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { MarkAsChanged();m_name = value; }
        }

        /// <summary>
        /// Type of this column.
        /// </summary>
        public TypeCode Type
        {
            get { return m_type; }
            // Changing the type does not mark the column as changed, so it is not picked up by
            // anything that checks IsChanged.
            set { m_type = value; }
        }

        /// <summary>
        /// Number of values in this column.
        /// This property is only meaningful if this object was returned
        /// by Dcolumn.GetInfo()
        /// </summary>
        public uint NumValues
        {
            get { return m_numValues; }
            set { MarkAsChanged(); m_numValues = value; }
        }

        #endregion // Properties

        /// <summary>
        /// Constructor.
        /// </summary>
        public DColInfo()
        {
        }
        public bool IsChanged(){return m_isChanged;}
        public void MarkAsChanged() { m_isChanged = true; }
        /// <summary>
        /// Only this call resets the flag; every marked setter sets it again even if the value is
        /// the same.
        /// </summary>
        public void ClearChangeFlag() {m_isChanged = false;}
    }
}
