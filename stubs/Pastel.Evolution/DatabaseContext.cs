// A stand-in for the Sage Evolution SDK: the company database is SQLite, and the serial number
// and auth code are kept as given; no registration is checked.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Pastel.Evolution
{
    public static class DatabaseContext
    {
        internal static string ConnectionString { get; private set; }
        internal static string CommonConnectionString { get; private set; }
        internal static string SerialNumber { get; private set; }
        internal static string AuthCode { get; private set; }

        public static void Initialise(string connection, string commonConnection, string serialNumber, string authCode)
        {
            ConnectionString = connection;
            CommonConnectionString = commonConnection;
            SerialNumber = serialNumber;
            AuthCode = authCode;
        }

        internal static SqliteConnection Open()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        internal static long Insert(SqliteConnection connection, string table, IDictionary<string, object> row)
        {
            using var command = Command(connection, "INSERT INTO " + table + " (" + string.Join(", ", row.Keys) + ") VALUES ("
                + string.Join(", ", row.Keys.Select((column, i) => "$p" + i)) + "); SELECT last_insert_rowid();",
                row.Values.ToArray());
            return (long)command.ExecuteScalar();
        }
    }
}
