using System.Collections.Generic;
using DLib.Common;
using DLib.v2.Filter;
using DLib.v2.Storage;
using selmcrmi;

namespace DLib.v2.Column
{

    /// <summary>
    /// Base for column storage. Defaults report empty data, a count of -1 and no-op persistence.
    /// </summary>
    public class DColumnData
    {
        public virtual long GetSize()
        {
            return 0;
        }
        
        public virtual List<byte[]> GetValues(List<uint> indexes)
        {
            List<byte[]> vals = new List<byte[]>();
            return vals;
        }

        public virtual int Count
        {
            get { return -1; }
        }

        public virtual void Commit(TransactionLog transactionLog) 
        {

        }

        public virtual void Close() 
        {

        }

        public virtual void EncryptDecrypt() 
        {

        }
    }

    public class DStandardColumnData : DColumnData
    {
        DTable m_table;
        short m_no;

        /// <summary>
        /// Maps a key to a corresponding value and back. This is a one to one relation,
        /// so each key has only one value and vice versa.
        /// </summary>
        SortedDictionary<byte[], uint> m_revValues;
        /// <summary>
        /// Key to value side of the two-way map. Keys are handed out densely from 0 by AddValue.
        /// </summary>
        SortedDictionary<uint, byte[]> m_values;
        

        public DStandardColumnData(short no, DTable table)
        {
            m_values = new SortedDictionary<uint, byte[]>();
            // String columns need their own byte comparer so that reverse lookups match the
            // ordering used for string values.
            m_revValues = new SortedDictionary<byte[], uint>(
                table.Info.Columns[no].Type == System.TypeCode.String ? 
                    (IComparer<byte[]>)new ByteArrayStringComparer()
                    : (IComparer<byte[]>)new ByteArrayComparer());

            m_no = no;
            m_table = table;
        }

        /// <summary>
        /// Used while loading. A repeated key or value overwrites the old entry, so both maps must
        /// be loaded from data that is already one to one.
        /// </summary>
        public void InitAddValue(uint valNo, byte[] val)
        {
            if (m_values.ContainsKey(valNo))
            {
                m_values[valNo] = val;
            }
            else
            {
                m_values.Add(valNo, val);
            }

            if (m_revValues.ContainsKey(val))
            {
                m_revValues[val] = valNo;
            }
            else
            {
                m_revValues.Add(val, valNo);
            }
        }

        public bool ShoudConvertToFlat()
        {
            // Once the number of distinct values passes the threshold, the column is meant to
            // become flat.
            return m_revValues.Count > m_table.DBase.Metadata.Params.FF_THRESHOLD;
        }

        /// <summary>
        /// Returns the existing key for a known value. Otherwise it adds the value under the key
        /// equal to the current count and writes it to the value file. On an exception it logs and
        /// returns uint.MaxValue.
        /// </summary>
        public uint AddValue(byte[] val)
        {
            uint result = uint.MaxValue;
            try
            {
                if (val == null)
                    val = ByteConverter.NullValue();

                if (!m_revValues.TryGetValue(val, out result))
                {
                    // The next key is the dense count. This relies on no gaps in m_values.
                    result = (uint)m_values.Count;

                    // written first, so a failed write leaves the maps as they were
                    m_table.ValFile.WriteVal(m_no, result, val);

                    m_values[result] = val;
                    m_revValues[val] = result;
                }
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogException(ex);
                result = uint.MaxValue;
            }

            return result;
        }

        /// <summary>
        /// Fills the keys of the test dictionary whose values pass the filter operator. It returns
        /// false for operator -1 or an unknown operator.
        /// </summary>
        internal bool GetKeysFromLists(FilterColumnData filterColumnData,
            SortedDictionary<uint, byte[]> valuesToTest, out SortedDictionary<uint, byte[]> resultKeys)
        {
            byte[] filterVal = filterColumnData.m_val;
            FilteringConfig.FieldOperator fieldOperator = filterColumnData.m_fieldOperator;

            resultKeys = null;

            if (-1 == (int)fieldOperator)
                return false;

            resultKeys = new SortedDictionary<uint, byte[]>();

            SortedDictionary<uint, byte[]> testDict = valuesToTest == null ? m_values : valuesToTest;
            // A reverse lookup is only valid against the column's own values. A custom test set
            // falls back to linear scans.
            SortedDictionary<byte[], uint> revDict = valuesToTest == null ? m_revValues : null;

            // Never do tests with the null value entry
            testDict.Remove(Const.NULL_VALUE_KEY);
            if (testDict.Count == 0)
                return true;

            if ((FilteringConfig.FieldOperator)0 == fieldOperator)
            {
                if (revDict != null)
                {
                    uint key;
                    if (revDict.TryGetValue(filterVal, out key))
                    {
                        resultKeys.Add(key, filterVal);
                    }
                }
                else
                {
                    ByteArrayComparer comparer = filterColumnData.m_columnType == System.TypeCode.String ? 
                        new ByteArrayStringComparer() : new ByteArrayComparer();
                    foreach (KeyValuePair<uint, byte[]> keyValue in testDict)
                    {
                        if (comparer.Compare(filterVal, keyValue.Value) == 0)
                        {
                            resultKeys.Add(keyValue.Key, keyValue.Value);
                            // Values are unique, so the first match is the only one.
                            break;
                        }
                    }
                }

                return true;
            }
            
            if ((FilteringConfig.FieldOperator)2 == fieldOperator)
            {
                return Utils.ContainsFromList(filterVal, testDict, filterColumnData.m_columnType, ref resultKeys);
            }
            
            if ((FilteringConfig.FieldOperator)3 == fieldOperator)
            {
                return Utils.LessThanFromList(filterVal, testDict, filterColumnData.m_columnType, ref resultKeys);
            }
            
            if ((FilteringConfig.FieldOperator)4 == fieldOperator)
            {
                return Utils.GreaterThanFromList(filterVal, testDict, filterColumnData.m_columnType, ref resultKeys);
            }
            
            if ((FilteringConfig.FieldOperator)1 == fieldOperator)
            {
                return Utils.LikeFromList(filterVal, testDict, filterColumnData.m_columnType, ref resultKeys);
            }
            
            if ((FilteringConfig.FieldOperator)6 == fieldOperator)
            {
                return Utils.ValueInSetFromList(filterColumnData.m_valList, revDict, testDict,
                    filterColumnData.m_columnType, ref resultKeys);
            }

            if ((FilteringConfig.FieldOperator)7 == fieldOperator)
            {
                // less than or equal: every value that is not greater
                SortedDictionary<uint, byte[]> greaterKeys = new SortedDictionary<uint, byte[]>();
                bool result = Utils.GreaterThanFromList(filterVal, testDict, filterColumnData.m_columnType, ref greaterKeys);
                foreach (KeyValuePair<uint, byte[]> keyValue in testDict)
                {
                    if (!greaterKeys.ContainsKey(keyValue.Key))
                        resultKeys.Add(keyValue.Key, keyValue.Value);
                }
                return result;
            }

            return false;
        }

        /// <summary>
        /// Returns the multiplied keys (column * 131072 + key) in value order for the given
        /// direction. An empty column gives an empty list.
        /// </summary>
        public void GetSortedKeys(ComparerDirection direction, out List<uint> orderedKeys)
        {
            if (m_values.Count == 0)
            {
                orderedKeys = new List<uint>();
                return;
            }

            orderedKeys = new List<uint>(m_revValues.Count);

            LANDETROLog.LogInfo("Initial keys - {0} values.", m_revValues.Count);
            SortedList<byte[], uint> list = new SortedList<byte[], uint>(m_revValues,
                new ByteTypeComparer(m_table.Info.Columns[m_no].Type, direction));

            LANDETROLog.LogInfo("Ordered keys - {0} values.", list.Count);
            foreach (KeyValuePair<byte[], uint> keyValue in list)
            {
                orderedKeys.Add((uint)(m_no * Const.KEY_MULTIPLIER + keyValue.Value));
            }
        }


        /**
          * Returns an array containing the vals corresponding to the keys passed in the arguments.
          */
        public override List<byte[]> GetValues(List<uint> indexes)
        {
            List<byte[]> output = new List<byte[]>(indexes.Count);
            foreach (uint index in indexes)
            {
                byte[] value;
                // Unknown keys yield an empty array, so the output keeps one entry for each input
                // key.
                output.Add(m_values.TryGetValue(index, out value) ? value : new byte[0]);
            }

            return output;
        }

        internal System.Collections.Generic.SortedDictionary<uint, byte[]> Values
        {
            get { return m_values; }
        }

        public override int Count
        {
            get { return m_values.Count; }
        }

        internal uint GetValueIndex(byte[] val)
        {
            uint result;
            if (m_revValues != null && m_revValues.TryGetValue(val, out result))
                return result;

            // Values that are not known map to the null key 4294967294.
            return Const.NULL_VALUE_KEY;
        }

        /*
      * Returns all the values that are not contained in a set of values and keys already available
      * by default the set is the set of keys and values of the current column
      */
        internal bool GetComplementKeys(SortedDictionary<uint, byte[]> keys,
            out SortedDictionary<uint, byte[]> complementKeys, SortedDictionary<uint, byte[]> currentSubset = null)
        {
            // If no dict is passed, the function will consider the whole set as a parameter
            SortedDictionary<uint, byte[]> localDict = currentSubset == null ? m_values : currentSubset;
            
            // Fix dynamic complement - if the set of all vals (localDict) is the whole set, 
            // let it know we've got other records outside the ones evaluated already and 
            // add the null value entry with an empty value (so that it knows there are records for
            // this column that are not defined.
            if (currentSubset == null && m_table.Info.Columns[m_no].Dynamic)
            {
                // A copy takes the null key, so the column's own value map keeps its dense keys.
                localDict = new SortedDictionary<uint, byte[]>(localDict);
                localDict[Const.NULL_VALUE_KEY] = new byte[0];
            }

            // With no keys given, the complement is a copy of the whole set.
            if (keys == null || keys.Count == 0)
            {
                complementKeys = new SortedDictionary<uint, byte[]>(localDict);
            }
            else
            {
                complementKeys = new SortedDictionary<uint, byte[]>();
                foreach (KeyValuePair<uint, byte[]> keyValue in localDict)
                {
                    if (!keys.ContainsKey(keyValue.Key))
                    {
                        complementKeys.Add(keyValue.Key, keyValue.Value);
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Index keys for every non-null value. The null key has no index range, so it is skipped.
        /// </summary>
        public List<uint> GetAllMultipliedNotNullKeysForNonFlat()
        {
            List<uint> keyList = new List<uint>(m_values.Count);
            foreach (KeyValuePair<uint, byte[]> keyValue in m_values)
            {
                if (keyValue.Key == Const.NULL_VALUE_KEY)
                    continue;

                keyList.Add((uint)(m_no * Const.KEY_MULTIPLIER + keyValue.Key));
            }

            return keyList;
        }
    }
}
