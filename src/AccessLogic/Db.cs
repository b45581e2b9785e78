/*
 * Runs every call on its own freshly opened connection built from the connection string named by
 * clientId. Arguments are bound in position order as p0, p1 and so on, and the connection is
 * disposed before the call returns. GetDataTable returns rows, ExecuteNonQuery returns the
 * affected count, and ExecuteScalar returns one value.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace AccessLogic
{
    /// <summary>Runs parameterised SQL (@p0, @p1 ...) on the database whose connection string is named by the clientId.</summary>
    public static class Db
    {
        private static NpgsqlCommand Command(string clientId, string sql, object[] args)
        {
            // An unknown clientId throws before any connection is opened.
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[clientId];
            if (settings == null) throw new ConfigurationErrorsException("Connection string '" + clientId + "' not found");
            NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
            connection.Open();
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            // The i-th argument becomes parameter pi, matching @pi in the SQL. A null argument is
            // sent as DBNull, so it reaches the database as NULL.
            for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return command;
        }

        public static DataTable GetDataTable(string clientId, string sql, params object[] args)
        {
            // Disposing a command does not close its connection, so the connection gets its own
            // using block.
            using (NpgsqlCommand command = Command(clientId, sql, args))
            using (command.Connection)
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                // The whole result is copied before the reader and connection close, so callers
                // use the table with no open connection.
                table.Load(reader);
                return table;
            }
        }

        public static int ExecuteNonQuery(string clientId, string sql, params object[] args)
        {
            using (NpgsqlCommand command = Command(clientId, sql, args))
            using (command.Connection)
                return command.ExecuteNonQuery();
        }

        public static object ExecuteScalar(string clientId, string sql, params object[] args)
        {
            using (NpgsqlCommand command = Command(clientId, sql, args))
            using (command.Connection)
            {
                object value = command.ExecuteScalar();
                // A NULL value and an empty result both come back as null.
                return value == DBNull.Value ? null : value;
            }
        }
    }
}
