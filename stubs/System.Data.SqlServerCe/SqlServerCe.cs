// Stand-in for System.Data.SqlServerCe (SQL Server Compact, a Windows-only engine): only the
// members EvtMgrs calls, each over the same class of Mono.Data.Sqlite. The database is a SQLite
// file; the SQL it is given runs as it is, but for CONVERT(datetime, '...', 120), which SQLite
// lacks and which becomes a date parameter.
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum CommitMode { Deferred, Immediate }

    public class SqlCeConnection
    {
        private readonly string m_file;
        private readonly SqliteConnection m_inner;

        internal SqliteConnection Inner
        {
            get { return m_inner; }
        }

        /// <summary>
        /// connectionString: "Data Source=file" (other keys are ignored).
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            Match m = Regex.Match(connectionString, @"Data Source\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
            m_file = m.Success ? m.Groups[1].Value.Trim() : "";
            m_inner = new SqliteConnection("Data Source=" + m_file + ";Version=3;FailIfMissing=True");
        }

        public ConnectionState State
        {
            get { return m_inner.State; }
        }

        /// <summary>
        /// Like SQL Server Compact, fails when the database file is missing, empty or is no database.
        /// </summary>
        public void Open()
        {
            if (!File.Exists(m_file) || new FileInfo(m_file).Length == 0)
                throw new InvalidOperationException("The database file cannot be found: " + m_file);
            m_inner.Open();
            using (SqliteCommand check = new SqliteCommand("SELECT count(*) FROM sqlite_master", m_inner))
                check.ExecuteScalar();
        }

        public void Close()
        {
            m_inner.Close();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(m_inner.CreateCommand());
        }

        public SqlCeTransaction BeginTransaction(IsolationLevel level)
        {
            return new SqlCeTransaction(m_inner.BeginTransaction(level));
        }
    }

    public class SqlCeCommand
    {
        private static readonly Regex CONVERT_DATETIME = new Regex(@"CONVERT\s*\(\s*datetime\s*,\s*'([^']*)'\s*,\s*120\s*\)", RegexOptions.IgnoreCase);

        private readonly SqliteCommand m_inner;

        internal SqlCeCommand(SqliteCommand inner)
        {
            m_inner = inner;
        }

        public string CommandText { get; set; }

        public int ExecuteNonQuery()
        {
            m_inner.Parameters.Clear();
            int n = 0;
            m_inner.CommandText = CONVERT_DATETIME.Replace(CommandText, m =>
            {
                string name = "@convert" + n++;
                DateTime value = DateTime.ParseExact(m.Groups[1].Value, "yyyy-M-d H:m:s", CultureInfo.InvariantCulture);
                m_inner.Parameters.Add(name, DbType.DateTime).Value = value;
                return name;
            });
            return m_inner.ExecuteNonQuery();
        }
    }

    public class SqlCeTransaction
    {
        private readonly SqliteTransaction m_inner;

        internal SqlCeTransaction(SqliteTransaction inner)
        {
            m_inner = inner;
        }

        public void Commit(CommitMode mode)
        {
            m_inner.Commit();
        }

        public void Rollback()
        {
            m_inner.Rollback();
        }
    }

    public class SqlCeDataAdapter
    {
        private readonly SqliteDataAdapter m_inner;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            m_inner = new SqliteDataAdapter(selectCommandText, connection.Inner);
        }

        internal SqliteDataAdapter Inner
        {
            get { return m_inner; }
        }

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            return m_inner.FillSchema(dataSet, schemaType);
        }

        public int Update(DataSet dataSet)
        {
            return m_inner.Update(dataSet);
        }
    }

    /// <summary>
    /// Makes the INSERT, UPDATE and DELETE commands of its adapter.
    /// </summary>
    public class SqlCeCommandBuilder
    {
        private readonly SqliteCommandBuilder m_inner;

        public SqlCeCommandBuilder(SqlCeDataAdapter adapter)
        {
            m_inner = new SqliteCommandBuilder(adapter.Inner);
        }
    }
}
