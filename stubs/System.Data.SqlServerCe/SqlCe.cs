// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and served by no
// registry: a database file made and read through SQLite. Of the connection string only
// "Data Source" is used; SQLite here has no encryption, so "Password" and the size limits of SQL
// Server Compact are left unused.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeConnectionString
    {
        public static string ToSqlite(string connectionString)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return new SqliteConnectionStringBuilder { DataSource = (string)source["Data Source"] }.ToString();
        }
    }

    /// <summary>Makes the database file.</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            using (var connection = new SqliteConnection(SqlCeConnectionString.ToSqlite(_connectionString)))
            {
                // Opening in the default mode creates the file.
                connection.Open();
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _inner;

        public SqlCeConnection(string connectionString)
        {
            _inner = new SqliteConnection(SqlCeConnectionString.ToSqlite(connectionString));
        }

        public override string ConnectionString
        {
            get => _inner.ConnectionString;
            set => _inner.ConnectionString = SqlCeConnectionString.ToSqlite(value);
        }

        public override string Database => _inner.Database;
        public override string DataSource => _inner.DataSource;
        public override string ServerVersion => _inner.ServerVersion;
        public override ConnectionState State => _inner.State;

        public override void Open() => _inner.Open();
        public override void Close() => _inner.Close();
        public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _inner.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => _inner.CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
