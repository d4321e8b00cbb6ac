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

    public class SqlCeConnection : IDisposable
    {
        private readonly string m_file;

        internal SqliteConnection Inner { get; }

        /// <summary>
        /// connectionString: "Data Source=file" (other keys are ignored).
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            Match m = Regex.Match(connectionString, @"Data Source\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
            m_file = m.Success ? m.Groups[1].Value.Trim() : "";
            Inner = new SqliteConnection("Data Source=" + m_file + ";Version=3;FailIfMissing=True");
        }

        public ConnectionState State => Inner.State;

        /// <summary>
        /// Like SQL Server Compact, fails when the database file is missing, empty or is no database.
        /// </summary>
        public void Open()
        {
            if (!File.Exists(m_file) || new FileInfo(m_file).Length == 0)
                throw new InvalidOperationException("The database file cannot be found: " + m_file);
            Inner.Open();
            using (SqliteCommand check = new SqliteCommand("SELECT count(*) FROM sqlite_master", Inner))
                check.ExecuteScalar();
        }

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        public SqlCeCommand CreateCommand() => new SqlCeCommand(Inner.CreateCommand());

        public SqlCeTransaction BeginTransaction(IsolationLevel level) => new SqlCeTransaction(Inner.BeginTransaction(level));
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

        public void Commit(CommitMode mode) => m_inner.Commit();

        public void Rollback() => m_inner.Rollback();
    }

    public class SqlCeDataAdapter
    {
        internal SqliteDataAdapter Inner { get; }

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            Inner = new SqliteDataAdapter(selectCommandText, connection.Inner);
        }

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType) => Inner.FillSchema(dataSet, schemaType);

        public int Update(DataSet dataSet) => Inner.Update(dataSet);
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
