// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and served by
// no registry here. It holds only the members that ProtocolDBCreator calls and hands the work on
// to SQLite through Microsoft.Data.Sqlite. "Data Source" names the database file; Encrypt,
// Password, Max Database Size and encryption mode are read past: this SQLite has no encryption,
// so the file is written in the clear.
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions
    {
        Updatable,
    }

    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            using (SqliteConnection connection = SqlCeConnection.OpenSqlite(connectionString)) { }
        }

        /// <summary>
        /// Rebuilds the file in place; the argument, a target connection string, is not used.
        /// </summary>
        public void Compact(string destConnection)
        {
            using (SqliteConnection connection = SqlCeConnection.OpenSqlite(connectionString))
            using (SqliteCommand vacuum = connection.CreateCommand())
            {
                vacuum.CommandText = "VACUUM";
                vacuum.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeConnection : IDisposable
    {
        private readonly SqliteConnection connection;

        public SqlCeConnection(string connectionString)
        {
            connection = new SqliteConnection(ToSqlite(connectionString));
        }

        public ConnectionState State
        {
            get { return connection.State; }
        }

        public void Open()
        {
            connection.Open();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(connection.CreateCommand());
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        internal static SqliteConnection OpenSqlite(string connectionString)
        {
            SqliteConnection connection = new SqliteConnection(ToSqlite(connectionString));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Keeps the file named by "Data Source" and reads past every other setting. Pooling is
        /// off, so the file is released when the connection is disposed.
        /// </summary>
        private static string ToSqlite(string connectionString)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder() { Pooling = false };
            foreach (string setting in connectionString.Split(';'))
            {
                string[] pair = setting.Split(new char[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    builder.DataSource = pair[1].Trim();
                }
            }
            return builder.ToString();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand command;

        internal SqlCeCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Text runs CommandText as SQL; TableDirect takes it as the name of a table.
        /// </summary>
        public CommandType CommandType { get; set; }

        public int ExecuteNonQuery()
        {
            command.CommandText = CommandText;
            return command.ExecuteNonQuery();
        }

        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            if (CommandType != CommandType.TableDirect)
            {
                throw new NotSupportedException("Only TableDirect result sets are supported");
            }
            return new SqlCeResultSet(command.Connection, CommandText);
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SqlCeResultSet : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly string table;
        private readonly List<string> columns = new List<string>();

        internal SqlCeResultSet(SqliteConnection connection, string table)
        {
            this.connection = connection;
            this.table = table;
            using (SqliteCommand info = connection.CreateCommand())
            {
                info.CommandText = "SELECT name FROM pragma_table_info(@table) ORDER BY cid";
                info.Parameters.AddWithValue("@table", table);
                using (SqliteDataReader reader = info.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader.GetString(0));
                    }
                }
            }
            if (columns.Count == 0)
            {
                throw new InvalidOperationException("The table " + table + " does not exist");
            }
        }

        /// <summary>
        /// A record with one field for each column of the table, all null.
        /// </summary>
        public SqlCeUpdatableRecord CreateRecord()
        {
            return new SqlCeUpdatableRecord(columns.Count);
        }

        /// <summary>
        /// Writes the record as a new row; a duplicate key throws SqliteException.
        /// </summary>
        public void Insert(SqlCeUpdatableRecord record)
        {
            using (SqliteCommand insert = connection.CreateCommand())
            {
                List<string> names = new List<string>();
                for (int i = 0; i < columns.Count; ++i)
                {
                    names.Add("@p" + i);
                    insert.Parameters.AddWithValue("@p" + i, record.Values[i] ?? DBNull.Value);
                }
                insert.CommandText = "INSERT INTO \"" + table.Replace("\"", "\"\"") + "\" VALUES (" + string.Join(", ", names) + ")";
                insert.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeUpdatableRecord
    {
        internal readonly object[] Values;

        internal SqlCeUpdatableRecord(int fieldCount)
        {
            Values = new object[fieldCount];
        }

        public void SetString(int ordinal, string value)
        {
            Values[ordinal] = value;
        }
    }
}
