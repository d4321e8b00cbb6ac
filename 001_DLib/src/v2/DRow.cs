using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using DLib.Common;
using selmcrmi;

namespace DLib.v2
{
    /// <summary>
    /// Class representing a table row. A DRow object encapsulate a set of values and type information describing a DB row.
    /// </summary>
    [Serializable]
    public class DRow
    {
        /// <summary>
        /// One SHA-1 instance is shared by all rows; ComputeHash takes it under its lock, since it
        /// serves one caller at a time.
        /// </summary>
        private static SHA1 m_sha1 = SHA1.Create();
        private DRowData m_data;
        private DTable m_table;
        private DTableInfo m_tableInfo;
        private object m_tag;
        private DataRow m_dataRow = null;
        private DataRow m_evalDataRow = null;

        public DRow(DTable table)
        {
            m_data = new DRowData(table.NumFixedCols);
            m_table = table;
            m_tableInfo = table.Info;
        }

        public DRow(DTable table, DTableInfo tableInfo, int numFixedCols)
        {
            m_data = new DRowData(numFixedCols);
            UpdateTable(table, tableInfo);
        }

        public void UpdateTable(DTable table, DTableInfo tableInfo)
        {
            m_table = table;
            m_tableInfo = tableInfo;
        }

        /// <summary>
        /// Compute a hash from all values in the DBrow. The hash is generated using SHA-1.
        /// </summary>
        /// <returns>A hash of all the contens in the DBrow represented as a 28 cahr long string.</returns>
        public string ComputeHash()
        {
            // make a copy since the data row is mutable (ValueConverters can be modified)
            DataRow dr = ToDataRow().Clone();
            // Keys are sorted so the hash does not depend on the order in which columns were added
            // to the data row; the same values always give the same text to hash.
            var keys = new List<string>(dr.ColNameToValuesMap.Keys);
            keys.Sort();
            var sb = new StringBuilder();
            foreach( var key in keys )
            {
                // Key is a part of the row data, to include the column names in the hash
                sb.Append(key);
                // Each value is appended right after its column name with no separator, so the
                // hashed text is name1value1name2value2 in sorted name order.
                sb.Append(dr.GetValue(key).ToString());
            }
            // A SHA-1 digest is 20 bytes, which Base64 turns into a 28 character string.
            lock (m_sha1)
            {
                return Convert.ToBase64String(m_sha1.ComputeHash(ByteConverter.ToByteArray(sb.ToString())));
            }
        }

        public bool HasValue(string colName)
        {
            if (m_tableInfo.HasCol(colName))
            {
                short colNo = m_tableInfo.GetColNoByName(colName);
                // A fixed column counts as present whenever the value list reaches its index, even
                // if the stored entry is null; an extra column counts only when its key is in the
                // map.
                if (m_data.Values.Count > colNo || m_data.DynValues.ContainsKey(colNo)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the value of the column colName to value..
        /// </summary>
        /// <param name="colName"></param>
        /// <param name="value">The new value.</param>
        public void SetValue(string colName, byte[] value)
        {
            if (m_tableInfo.HasCol(colName))
            {
                // Known columns go straight to the column-number overload, which does the size
                // check and the date or time normalisation.
                SetValue(m_tableInfo.GetColNoByName(colName), value);
            }
            else
            {
                // new dynamic column has to be added
                m_table.AddDynamicColumn(colName, TypeCode.String, false);
                // update table info to include the new col
                m_tableInfo = m_table.Info;
                // Unknown names create a new string extra column on the table, so any name passed
                // here ends up as a column; the cached table info must be refreshed first or the
                // new name would not resolve.
                SetValue(m_tableInfo.GetColNoByName(colName), value);
            }
        }

        public void SetValue(string colName, string value)
        {
            SetValue(colName, ByteConverter.ToByteArray(value));
        }

        public void SetValue(string colName, int value)
        {
            SetValue(colName, ByteConverter.ToByteArray(value));
        }

        public void SetValue(string colName, Int64 value)
        {
            SetValue(colName, ByteConverter.ToByteArray(value));
        }

        public void SetValue(string colName, DateTime value)
        {
            SetValue(colName, ByteConverter.ToByteArray(value));
        }

        public void SetValue(short colNo, byte[] value)
        {
            // For any type but String the byte length must match the type's fixed size, otherwise
            // the value is logged and dropped and the row keeps its old value.
            TypeCode type = TableInfo.Columns[colNo].Type;
            if (TypeCode.String != type)
            {
                int staticSize = ByteConverter.GetTypeSize(type);
                if (value.Length != staticSize)
                {
                    LANDETROLog.LogError("Invalid size detected when setting value for column {0} - value will be discarded.",  TableInfo.Columns[colNo].Name);
                    return;
                }
            }

            // Normalize values of date and time columns to their subtype.
            if (m_tableInfo.Columns[colNo].Type == TypeCode.DateTime &&
                (DColInfo.SubTypeCode.None != m_tableInfo.Columns[colNo].SubType))
            {
                DateTime dt = ByteConverter.ToDateTime(value);
                if (m_tableInfo.Columns[colNo].SubType == DColInfo.SubTypeCode.Date) {
                    // Date columns keep only the day at noon, so 2010-05-07 18:30 is stored as
                    // 2010-05-07 12:00 and equal days compare equal.
                    value = ByteConverter.ToByteArray(new DateTime(dt.Year, dt.Month, dt.Day, 12, 0, 0));
                }
                if (m_tableInfo.Columns[colNo].SubType == DColInfo.SubTypeCode.Time) {
                    // Time columns keep only the clock time on the fixed day 1980-01-01, so values
                    // from different days compare by time alone.
                    value = ByteConverter.ToByteArray(new DateTime(1980, 1, 1, dt.Hour, dt.Minute, dt.Second));
                }
            }

            // Indexes below the fixed-column count go in the value list; every other index,
            // including a negative one, goes in the extra-value map.
            if (colNo < m_tableInfo.NumFixedCols && colNo >= 0)
            {
                Values[colNo] = value;
            }
            else
            {
                DynValues[colNo] = value;
            }
        }

        /// <summary>
        /// Gives the value of specified column.
        /// </summary>
        /// <param name="colName"></param>
        /// <returns>A byte[] of value specifed in columns colName</returns>
        public byte[] GetValue(string colName)
        {
            if (m_tableInfo.HasCol(colName))
            {
                return GetValue(m_tableInfo.GetColNoByName(colName));
            }
            return new byte[0];
        }

        /// <summary>
        /// Gives the value of specified column.
        /// </summary>
        /// <param name="colNo"></param>
        /// <returns>A byte[] of value specifed in columns colNo</returns>
        public byte[] GetValue(short colNo)
        {
            // Extra columns without a stored value, and unknown names, give an empty array, never
            // null.
            if (colNo < m_tableInfo.NumFixedCols && colNo >= 0)
            {
                return Values[colNo];
            }

            byte[] value;
            if (DynValues.TryGetValue(colNo, out value))
            {
                return value;
            }
            return new byte[0];
        }

        /// <summary>
        /// This is a hack to make all row that are to be inserted
        /// into tables to be readable by the server. No methods of this class should be called after this method.
        /// </summary>
        public void PrepareForInsert()
        {
            // After this the row no longer knows its table, so any method that reads the table
            // info will fail.
            m_table = null;
            m_tableInfo = null;
        }

        /// <summary>
        /// Call this after changing values; the cached data rows are otherwise returned unchanged.
        /// </summary>
        public void ResetDataRow()
        {
            m_dataRow = null;
            m_evalDataRow = null;
        }

        public DataRow ToDataRow()
        {
            // The lock guards the lazy build of the cached data row against two threads building
            // it at once.
            lock(this)
            {
                if(m_dataRow == null)
                {
                    var dataRow = new DataRow();
                    for(int i = 0; i < Values.Count; ++i)
                    {
                        // Fixed values are matched to columns by position, so the value list must
                        // follow the column order of the table info.
                        var colInfo = m_tableInfo.Columns[i];
                        if(TypeUtils.IsInteger(colInfo.Type))
                        {
                            // A missing integer value is filled with -1 (all bits set, in the
                            // column's size) in the row itself, so building the data row also
                            // changes the stored values.
                            if(Values[i] == null) Values[i] = ByteConverter.ToByteArray(-1L).Take(ByteConverter.GetTypeSize(colInfo.Type)).ToArray();
                            dataRow.AddValue(TypeUtils.ToInteger(colInfo.Type, Values[i]), i, colInfo.Name);
                        }
                        else if(TypeUtils.IsReal(colInfo.Type))
                        {
                            // A missing real value is filled with 0 (in the column's size) in the
                            // row itself.
                            if(Values[i] == null) Values[i] = new byte[ByteConverter.GetTypeSize(colInfo.Type)];
                            dataRow.AddValue(TypeUtils.ToReal(colInfo.Type, Values[i]), i, colInfo.Name);
                        }
                        else if(TypeCode.DateTime == colInfo.Type)
                        {
                            dataRow.AddValue(ByteConverter.ToDateTime(Values[i]), i, colInfo.Name);
                        }
                        else if(TypeCode.String == colInfo.Type)
                        {
                            if(Values[i] == null) Values[i] = ByteConverter.ToByteArray(string.Empty);
                            dataRow.AddValue(ByteConverter.ToString(Values[i]), i, colInfo.Name);
                        }
                    }
                    foreach(short key in DynValues.Keys)
                    {
                        var colInfo = m_tableInfo.Columns[key];
                        // Virtual extra columns are left out here and only added by
                        // GetDataRowForEval.
                        if(!colInfo.IsVirtual)
                        {
                            try
                            {
                                if(TypeUtils.IsInteger(colInfo.Type))
                                {
                                    dataRow.AddValue(TypeUtils.ToInteger(colInfo.Type, DynValues[key]), key, colInfo.Name);
                                }
                                else if(TypeUtils.IsReal(colInfo.Type))
                                {
                                    dataRow.AddValue(TypeUtils.ToReal(colInfo.Type, DynValues[key]), key, colInfo.Name);
                                }
                                else if(TypeCode.DateTime == colInfo.Type)
                                {
                                    dataRow.AddValue(ByteConverter.ToDateTime(DynValues[key]), key, colInfo.Name);
                                }
                                else if(TypeCode.String == colInfo.Type)
                                {
                                    dataRow.AddValue(ByteConverter.ToString(DynValues[key]), key, colInfo.Name);
                                }
                            }
                            catch( Exception exc )
                            {
                                LANDETROLog.LogException(exc);
                                LANDETROLog.LogError("When converting column {0}, {1}", key, colInfo.ToString());
                                // A value that cannot be converted becomes an empty string, so one
                                // bad extra column does not stop the whole row from being built.
                                dataRow.AddValue("", key, colInfo.Name);
                            }
                        }
                    }//foreach
                    m_dataRow = dataRow;
                }//if
                return m_dataRow;
            }//lock
            
        }

        public DataRow GetDataRowForEval()
        {
            lock (this)
            {
                if (m_evalDataRow != null)
                    return m_evalDataRow;
                //start by creating a normal data row; a copy, so that the cached one keeps no virtual values
                DataRow dataRow = this.ToDataRow().Clone();
                foreach (short key in DynValues.Keys)
                {
                    DColInfo colInfo = m_tableInfo.Columns[key];
                    if (colInfo.IsVirtual)
                    {
                        try
                        {
                            if (TypeUtils.IsInteger(colInfo.Type))
                            {
                                dataRow.AddValue(TypeUtils.ToInteger(colInfo.Type, DynValues[key]), key, colInfo.Name);
                            }
                            else if (TypeUtils.IsReal(colInfo.Type))
                            {
                                dataRow.AddValue(TypeUtils.ToReal(colInfo.Type, DynValues[key]), key, colInfo.Name);
                            }
                            else if (TypeCode.DateTime == colInfo.Type)
                            {
                                dataRow.AddValue(ByteConverter.ToDateTime(DynValues[key]), key, colInfo.Name);
                            }
                            else if (TypeCode.String == colInfo.Type)
                            {
                                dataRow.AddValue(ByteConverter.ToString(DynValues[key]), key, colInfo.Name);
                            }
                        }
                        catch (Exception exc)
                        {
                            LANDETROLog.LogException(exc);
                            LANDETROLog.LogError("When converting column {0}, {1}", key, colInfo.ToString());
                            dataRow.AddValue("", key, colInfo.Name);
                        }
                    }
                }
                m_evalDataRow = dataRow;
                return m_evalDataRow;
            }
        }

        /// <summary>
        /// The lock and cache reset keep ToDataRow and GetDataRowForEval from returning values from
        /// before this load.
        /// </summary>
        public void FromDataRow(DataRow row, DTableInfo tableInfo, DTable table)
        {
            lock (this)
            {
                // row data has changed reset data row
                m_dataRow = null;
                m_evalDataRow = null;

                var cols = row.ColNameToValuesMap;
                foreach (var col in cols)
                {
                    var dataValue = row.GetValue(col.Key);
                    // check if target row has the column from the source row
                    if (!tableInfo.HasCol(col.Key))
                    {
                        // new dynamic column has to be added, of the value's own type
                        table.AddDynamicColumn(col.Key, dataValue.IsInteger ? TypeCode.Int64 : dataValue.IsReal ? TypeCode.Double :
                            dataValue.IsDateTime ? TypeCode.DateTime : TypeCode.String, false);
                        // update table info to include the new col
                        tableInfo = table.Info;
                    }

                    short colNo = tableInfo.GetColNoByName(col.Key);
                    DColInfo colInfo = tableInfo.Columns[colNo];

                    if (colInfo.Type == TypeCode.Byte)
                    {
                        // This check is not joined to the chain below, so a Byte column is set
                        // here and then falls through the else-if checks without matching them.
                        SetValue(col.Key, ByteConverter.ToByteArray((byte)dataValue));
                    }
                    if (colInfo.Type == TypeCode.Int32)
                    {
                        SetValue(col.Key, ByteConverter.ToByteArray((int)dataValue));
                    }
                    else if (colInfo.Type == TypeCode.Int64)
                    {
                        SetValue(col.Key, ByteConverter.ToByteArray((Int64)dataValue));
                    }
                    else if (colInfo.Type == TypeCode.Int16)
                    {
                        SetValue(col.Key, ByteConverter.ToByteArray((Int16)dataValue));
                    }
                    else if (colInfo.Type == TypeCode.Double)
                    {
                        SetValue(col.Key, ByteConverter.ToByteArray((double)dataValue));
                    }
                    else if (colInfo.Type == TypeCode.DateTime)
                    {
                        SetValue(col.Key, ByteConverter.ToByteArray((DateTime)dataValue));
                    }
                    else if (colInfo.Type == TypeCode.String)
                    {
                        // Column types not listed here, such as Single or UInt32, are skipped and
                        // their values are not copied.
                        SetValue(col.Key, ByteConverter.ToByteArray((string)dataValue));
                    }
                }
            }
        }

        #region Properties
        /// <summary>
        /// Underlying value list for a DRow. This ValuesList contains the values associated with this row, whereby the objects type must
        /// be the same as that of the its corresponding columns.   
        /// </summary>
        public List<byte[]> Values
        {
            get
            {
                return m_data.Values;
            }
        }

        /// <summary>
        /// Name-Value map which maps from column index to a dynamic DataValue.
        /// This map contains the values associated with this row.
        /// </summary>
        public Dictionary<short, byte[]> DynValues
        {
            get
            {
                return m_data.DynValues;
            }
        }

        public long Id
        {
            get
            {
                return m_data.Id;
            }
            set
            {
                m_data.Id = value;
            }
        }

        public DRowData Data
        {
            get
            {
                return m_data;
            }
            set
            {
                m_data = value;
            }
        }

        public object Tag
        {
            get
            {
                return m_tag;
            }
            set
            {
                m_tag = value;
            }
        }

        public DTableInfo TableInfo
        {
            get
            {
                return m_tableInfo;
            }
        }

        #endregion // Properties

    }
}
