/*
 * Runs SQL against the main events database over ODBC and hands back the result through small
 * wrapper types. Connect opens an OdbcConnection from the setting; on failure it returns false and
 * leaves no connection. CreateRecordSet reads the whole result into an in-memory DataTable and
 * returns null on any error. To read it, the caller takes an empty row set from CreateRowSet,
 * copies a window of records into it with Fetch, and reads each row by position and then by column
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using selmcrmi;

namespace ODBCModuleWrapper
{
    /// <summary>
    /// A connection to the main events database over ODBC; the connection string is the setting
    /// MainDbOdbcConnectionString.
    /// </summary>
    public class DBAccessWr
    {
        private OdbcConnection m_connection;

        public bool Connect()
        {
            try
            {
                m_connection = new OdbcConnection(Config.Get("MainDbOdbcConnectionString", ""));
                m_connection.Open();
                return true;
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
                // The half-built connection is dropped so that IsConnected reports false after a
                // failed Connect.
                m_connection = null;
                return false;
            }
        }

        public bool IsConnected()
        {
            // The null check covers a failed Connect and a Disconnect; the state check covers a
            // connection that was closed some other way.
            return m_connection != null && m_connection.State == ConnectionState.Open;
        }

        public void Disconnect()
        {
            // Calling Disconnect twice, or without Connect, does nothing.
            if (m_connection != null)
            {
                m_connection.Close();
                m_connection = null;
            }
        }

        /// <summary>
        /// The result of the query, or null when it fails.
        /// </summary>
        public ODBCRecordSetWr CreateRecordSet(string sql)
        {
            try
            {
                // Fill loads every record of the query into memory, so GetRecordCount and Fetch
                // never go back to the database.
                DataTable table = new DataTable();
                using (OdbcDataAdapter adapter = new OdbcDataAdapter(sql, m_connection))
                {
                    adapter.Fill(table);
                }
                return new ODBCRecordSetWr(table);
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
                return null;
            }
        }
    }

    public class ODBCRecordSetWr
    {
        private readonly DataTable m_table;

        internal ODBCRecordSetWr(DataTable table)
        {
            m_table = table;
        }

        public ODBCRowSetWr CreateRowSet()
        {
            return new ODBCRowSetWr();
        }

        public int GetRecordCount()
        {
            return m_table.Rows.Count;
        }

        /// <summary>
        /// Puts the records first to last (inclusive) into rows; false for a range outside the set.
        /// </summary>
        public bool Fetch(ODBCRowSetWr rows, int first, int last)
        {
            // With 5 records, Fetch(rows, 2, 4) copies records 2, 3 and 4, and Fetch(rows, 3, 5)
            // fails because 5 >= 5. A rejected range leaves rows as it was.
            if (first < 0 || last < first || last >= m_table.Rows.Count)
                return false;
            // Clearing first makes each Fetch replace the previous window instead of adding to it.
            rows.m_rows.Clear();
            for (int i = first; i <= last; i++)
                rows.m_rows.Add(new ODBCRowWr(m_table.Rows[i]));
            return true;
        }
    }

    public class ODBCRowSetWr
    {
        internal readonly List<ODBCRowWr> m_rows = new List<ODBCRowWr>();

        public ODBCRowWr GetRowAt(int index)
        {
            // The index counts from the first record of the last Fetch: after Fetch(rows, 2, 4),
            // GetRowAt(0) is record 2. An index past the window throws.
            return m_rows[index];
        }
    }

    public class ODBCRowWr
    {
        private readonly DataRow m_row;

        internal ODBCRowWr(DataRow row)
        {
            m_row = row;
        }

        /// <summary>
        /// The field as text; "" when it is empty.
        /// </summary>
        public string GetStringField(string column)
        {
            return m_row.IsNull(column) ? "" : Convert.ToString(m_row[column]);
        }

        public int GetIntField(string column)
        {
            // A null field and a stored 0 both give 0. A text value is parsed, and a value outside
            // the int range throws.
            return m_row.IsNull(column) ? 0 : Convert.ToInt32(m_row[column]);
        }
    }
}
