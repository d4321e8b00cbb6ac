/*
 * Buffers new rows for one SQL Server Compact table and writes them to the database in batches.
 * The constructor builds a data adapter over SELECT * on the table and loads only the table's
 * schema, so the DataSet starts with no data rows. AddRow appends rows to that DataSet, RowCount
 * reports how many it holds, and SaveData sends them with Update and then starts over with an
 * empty DataSet. All three lock on the instance. A connection that is null or not open, or a
 * failed setup, leaves conn null, and every later call then does nothing.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using selmcrmi;

namespace EvtMgrs
{
    internal class GraphicsCacheObject
    {
        protected string tableName = "";
        /// <summary>
        /// Null marks the object as unusable: SaveData returns true, AddRow returns null and
        /// RowCount returns 0, without touching adapter or dataSet.
        /// </summary>
        protected SqlCeConnection conn;
        protected SqlCeDataAdapter adapter;
        /// <summary>
        /// Holds only rows added since it was last rebuilt; table 0 is the one created from the
        /// adapter's schema.
        /// </summary>
        protected DataSet dataSet;
        protected SqlCeCommandBuilder commandBuilder;

        /// <summary>
        /// Replaces the DataSet with one that holds the table's columns and keys but no data rows.
        /// It also builds a command builder on the adapter, from which Update derives its commands.
        /// Called at construction and after each successful save.
        /// </summary>
        protected void RefreshDataSet()
        {
            dataSet = new DataSet();
            adapter.FillSchema(dataSet, SchemaType.Source);
            commandBuilder = new SqlCeCommandBuilder(adapter);
        }
        public GraphicsCacheObject(string _tableName, SqlCeConnection _conn)
        {
            tableName = _tableName;
            // Checked first because FillSchema needs an open connection; in this case adapter and
            // dataSet stay null.
            if (_conn == null || _conn.State != System.Data.ConnectionState.Open)
            {
                this.conn = null;
                LANDETROLog.LogError("Unproper connection passed when constructing cache object {0}", tableName);
                return;
            }
            conn = _conn;
            
            try
            {
                string strCmd = "SELECT * FROM " + _tableName;

                adapter = new SqlCeDataAdapter(strCmd, conn);
                RefreshDataSet();
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error initializing cache object for table {2} {0}, {1}", 
                        e.Message,
                        e.InnerException != null ? e.InnerException.Message : "",
                        tableName);
                // Clearing the connection makes every later call take its no-connection branch, so
                // the missing adapter or DataSet is never used.
                conn = null;
            }
            LANDETROLog.LogInfo("Created cache object for table {0}", tableName);
        }

        /// <summary>
        /// Saves the data.
        /// </summary>
        /// <returns>false when the database refused the pending rows</returns>
        public bool SaveData()
        {
            // Without a connection nothing can have been buffered, so there is nothing to report
            // as failed.
            if (conn == null)
            { return true; }

            try
            {
                lock (this)
                {
                    // Saves only when rows are pending. After a successful update the DataSet is
                    // rebuilt empty, so saved rows are not sent again. If the update throws, the
                    // rows stay pending, but for the one that the database refused.
                    if (dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows != null && dataSet.Tables[0].Rows.Count > 0)
                    {
                        // Sends every pending row through the commands generated by
                        // commandBuilder; a refused row throws and skips the rebuild below.
                        adapter.Update(dataSet);
                        RefreshDataSet();
                    }
                    else
                    {
                        if(dataSet.Tables == null)
                            LANDETROLog.LogError("SaveData - dataSet.Tables == null");
                        else
                        {
                            if(dataSet.Tables.Count == 0)
                                LANDETROLog.LogError("SaveData - dataSet.Tables.Count == 0");
                            else
                            {
                                if(dataSet.Tables[0].Rows == null)
                                    LANDETROLog.LogError("SaveData - dataSet.Tables[0].Rows == null");
                            }
                        }
                            
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error saving data for table {2} {0}, {1}", 
                        e.Message,
                        e.InnerException != null ? e.InnerException.Message : "",
                        tableName);
                // a refused row would block every later save
                lock (this)
                {
                    foreach (DataRow refused in dataSet.Tables[0].GetErrors())
                        dataSet.Tables[0].Rows.Remove(refused);
                }
                // The rows that were not sent stay in the DataSet, so the next call tries them
                // again.
                return false;
            }
        }

        public DataRow AddRow()
        {
             // Null is returned both without a connection and when adding throws, so callers must
             // check the result before filling it.
             if (conn == null)
            { return null; }

            try
            {
                lock (this)
                {
                    if (dataSet != null)
                    {
                       // The row is added to the table before the caller fills it: callers fill
                       // it under this object's lock, so that no save runs in between.
                       DataRow row = dataSet.Tables[0].NewRow();
                       dataSet.Tables[0].Rows.Add(row);
                       return row;
                    }
                }
            }
            catch (Exception e)
            {
            LANDETROLog.LogError("ERROR: unexpected error adding row to table {2} {0}, {1}", 
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "",
                    tableName);
            }
            return null;
        }
        public int RowCount
        {
            get
            {
                if(conn == null)
                    return 0;

                lock (this)
                {
                    // Counts every row in the buffer table, which means the rows added since the
                    // last successful save; it is 0 when no table exists.
                    if (dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows != null && dataSet.Tables[0].Rows.Count > 0)
                        return dataSet.Tables[0].Rows.Count;
                }
                return 0;
            }
        }

    }
}
