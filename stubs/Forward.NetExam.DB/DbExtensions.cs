// Stand-in for Forward.NetExam.DB: runs SQL written with {0}, {1}, ... placeholders, each value
// bound as a parameter.
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Text.RegularExpressions;

namespace Forward.NetExam.DB
{
    public static class DbExtensions
    {
        public static int ExecuteNonQuery(this IDbConnection connection, string format, params object[] args)
        {
            using (var command = CreateCommand(connection, format, args))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// The reader must be disposed before the connection. Its command is left undisposed, since
        /// disposing a SQLite command closes its reader; closing the connection frees it.
        /// </summary>
        public static IDataReader ExecuteReader(this IDbConnection connection, string format, params object[] args)
        {
            return CreateCommand(connection, format, args).ExecuteReader();
        }

        private static IDbCommand CreateCommand(IDbConnection connection, string format, object[] args)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = Regex.Replace(format, @"\{(\d+)\}", m => "@p" + m.Groups[1].Value);
            for (var i = 0; i < args.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = args[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public static class SqlCeUpgrade
    {
        /// <summary>
        /// SQL Server Compact upgrades a 3.5 file to 4.0 here; SQLite has one file format, so this
        /// only checks that the file opens as a database (a file that does not throws).
        /// </summary>
        public static void EnsureVersion40(string connectionString)
        {
            using (var connection = new SqlCeConnection(connectionString))
                connection.ExecuteNonQuery("PRAGMA schema_version");
        }
    }
}
