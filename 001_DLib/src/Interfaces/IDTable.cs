using System;
using System.Collections.Generic;
using DLib.v2;
using DLib.v2.Filter;

namespace DLib.Interfaces
{
    /// <summary>
    /// Interface implemented by all versions of DTable.
    /// </summary>
    public abstract class IDTable : MarshalByRefObject
    {
        /// <summary>
        /// Get column descriptors of this table
        /// </summary>
        public abstract List<DColumn> Columns { get; set; }

        /// <summary>
        /// Get rows' pseudorows by ids
        /// </summary>
        public abstract List<PseudoRow> GetPseudoRowsByIds(List<long> ids);

        /// <summary>
        /// Get rows' identifiers
        /// </summary>
        public abstract List<long> GetRowIds(long first, long last);

        /// <summary>
        /// Get text rows
        /// </summary>
        public abstract List<DRow> GetRows(long first, long last);

        /// <summary>
        /// Get text rows by pseudorows
        /// </summary>
        public abstract List<DRow> GetRows(List<PseudoRow> pRows);

        /// <summary>
        /// Get sorted rows' identifiers
        /// </summary>
        public abstract List<long> GetSortedRowIds(long first, long last, int colId);

        /// <summary>
        /// Get sorted text rows
        /// </summary>
        public abstract List<DRow> GetSortedRows(long first, long last, int sDim);

        /// <summary>
        /// Get holded results row range
        /// </summary>
        public abstract List<DRow> GetResultsForQuery(string queryID, long first, long last);

        /// <summary>
        /// Insert rows
        /// </summary>
        /// <param name="rows">Rows to insert</param>
        /// <returns>Rows with identifyers</returns>
        public abstract List<PseudoRow> Insert(List<DRow> rows);

        /// <summary>
        /// Add a new query
        /// </summary>
        public abstract string AddQuery(DQuery query);

        /// <summary>
        /// Remove query
        /// </summary>
        public abstract void RemoveQuery(string queryID);

        /// <summary>
        /// Query results' count
        /// </summary>
        public abstract long GetResultsCountForQuery(String queryID);

        /// <summary>
        /// Table info
        /// </summary>
        public abstract DTableInfo Info { get; }

        /// <summary>
        /// Name of the table.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Utility method for getting "template" for a new row. The row will have the same
        /// number of columns as the database specification says plus one variable-length column.
        /// </summary>
        public abstract DRow NewRow();

        /// <summary>
        /// Number of fixed-length columns.
        /// </summary>
        public abstract int NumFixedCols { get; }

        /// <summary>
        /// Number of rows in this table.
        /// </summary>
        public abstract long RowCount { get; }
    }
}
