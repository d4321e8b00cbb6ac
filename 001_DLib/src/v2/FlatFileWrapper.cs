/*
 * Presents one flat column store behind FlatFileInterface, backed by either a
 * FlatNumericValuesFile or a FlatValuesFile depending on which constructor is called. Both
 * constructors derive the column ID from the partial path before building the store. Every other
 * member forwards its call unchanged to flatFile when it is set, and otherwise to flatNumericFile,
 * so exactly one of the two fields is ever non-null.
 */
using System.Collections.Generic;
using DLib.v2.Filter;
using DLib.v2.Storage;

namespace DLib.v2
{
    internal class FlatFileWrapper : FlatFileInterface
    {
        /// <summary>
        /// Set only by the sized constructor; it is null when flatFile is used.
        /// </summary>
        private FlatNumericValuesFile flatNumericFile;
        private FlatValuesFile flatFile;

        /// <summary>
        /// Reads the number between the last '_' and the last "_flat" in the path. For
        /// "tbl_12_flat", indFlat is 6, the separator is found at 3, and Substring(4, 2) yields 12.
        /// Each failure path logs a warning and returns 0.
        /// </summary>
        private int ExtractColumnID(string _partialPath)
        {
            if (string.IsNullOrEmpty(_partialPath))
            {
                LANDETROLog.LogWarning("Processing column id 0 because partial path is empty");
                return 0;
            }

            int indFlat = _partialPath.LastIndexOf("_flat");

            // Also catches a missing "_flat" (-1), and requires at least two characters before it.
            if (indFlat < 2)
            {
                LANDETROLog.LogWarning("Processing column id 0 from unexpected string {0}", _partialPath);
                return 0;
            }

            // Searches backward from just before "_flat", so the suffix's own underscore is
            // skipped.
            int indColumnIDSeparator = _partialPath.LastIndexOf('_', indFlat - 1);

            if (indColumnIDSeparator < 0)
            {
                LANDETROLog.LogWarning("Processing column id 0 from {0}", _partialPath);
                return 0;
            }

            int colID = 0;

            // A non-numeric segment leaves colID at 0 because TryParse writes 0 on failure; the
            // result is not checked, so this case is logged as info rather than a warning.
            int.TryParse(_partialPath.Substring(indColumnIDSeparator + 1, indFlat - (indColumnIDSeparator + 1)), out colID);

            LANDETROLog.LogInfo("Processing column id: {0}", colID);

            return colID;
        }

        public FlatFileWrapper(byte _sizeOfTheValueType, string _partialPath, DTable _table)
        {
            flatNumericFile = new FlatNumericValuesFile(_sizeOfTheValueType, _partialPath, _table, ExtractColumnID(_partialPath));
        }

        public FlatFileWrapper(string _partialPath, DTable _table)
        {
            flatFile = new FlatValuesFile(_partialPath, _table, ExtractColumnID(_partialPath));
        }

        /// <summary>
        /// A null flatFile means the sized constructor ran, so the numeric store handles the call;
        /// the same test guards every member below.
        /// </summary>
        public long GetSize()
        {
            if (flatFile == null)
            {
                return flatNumericFile.GetSize();
            }

            return flatFile.GetSize();
        }

        public bool GetConditionBitFieldForFlatColumn(FilterColumnData filterColumnData, System.TypeCode crtTypeCode, ref BitFieldEx resultBitField, DQueryProgressNode progress)
        {
            if (flatFile == null)
            {
                return flatNumericFile.GetConditionBitFieldForFlatColumn(filterColumnData, crtTypeCode, ref resultBitField, progress);
            }

            return flatFile.GetConditionBitFieldForFlatColumn(filterColumnData, crtTypeCode, ref resultBitField, progress);
        }

        public byte[] GetValue(uint index)
        {
            if (flatFile == null)
            {
                return flatNumericFile.GetValue(index);
            }

            return flatFile.GetValue(index);
        }
               
        public uint AddValue(long id, byte[] val)
        {
            if (flatFile == null)
            {
                return flatNumericFile.AddValue(id, val);
            }

            return flatFile.AddValue(id, val);
        }

        public uint AddValue(List<long> ids, byte[] val)
        {
            if (flatFile == null)
            {
                return flatNumericFile.AddValue(ids, val);
            }

            return flatFile.AddValue(ids, val);
        }

        public void Truncate()
        {
            if (flatFile == null)
            {
                flatNumericFile.Truncate();
                return;
            }

            flatFile.Truncate();
        }

        public void EncryptDecrypt()
        {
            if (flatFile == null)
            {
                flatNumericFile.EncryptDecrypt();
                return;
            }

            flatFile.EncryptDecrypt();
        }

        public void Commit(TransactionLog _transactionLog)
        {
            if (flatFile == null)
            {
                flatNumericFile.Commit(_transactionLog);
                return;
            }
            flatFile.Commit(_transactionLog);
        }

        public void Close()
        {
            if (flatFile == null)
            {
                flatNumericFile.Close();
                return;
            }
            flatFile.Close();
        }

    
        public int Count
        {
            get { return (flatFile == null) ? flatNumericFile.Count : flatFile.Count; }
        }

    }
}
