// Stand-in for the Pervasive PSQL ADO.NET provider and its server, which no registry serves. It runs
// the program's PSQL queries on SQLite files through Mono.Data.Sqlite: "ServerDSN = NAME" opens
// NAME.db in the current directory. Only the members that reporter_tool calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Pervasive.Data.SqlClient
{
    public class PsqlFactory
    {
        public static readonly PsqlFactory Instance = new PsqlFactory();

        public PsqlConnection CreateConnection() => new PsqlConnection();
    }

    /// <summary>
    /// Raised where PSQL reports an error; a missing database or table is status 12, as PSQL
    /// reports a data file that isn't there.
    /// </summary>
    public class PsqlException : DbException
    {
        public PsqlException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class PsqlConnection
    {
        internal SqliteConnection Sqlite { get; private set; }

        public string ConnectionString { get; set; }

        public void Open()
        {
            // Every key but ServerDSN, including any server name or credentials, is ignored here;
            // the database is a local file, not a server.
            string dsn = (ConnectionString ?? "").Split(';').Select(p => p.Split('='))
                .Where(p => p.Length == 2 && p[0].Trim().Equals("ServerDSN", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
            string file = Path.GetFullPath((dsn ?? "") + ".db");
            // An empty database is never created.
            if (string.IsNullOrEmpty(dsn) || !File.Exists(file))
                throw new PsqlException("Error 12: the data files of database '" + dsn + "' were not found.");
            Sqlite = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite?.Close();
            Sqlite = null;
        }

        public PsqlCommand CreateCommand() => new PsqlCommand { Connection = this };
    }

    /// <summary>
    /// Values bind to the "?" markers in the order they were added; names are ignored and booleans
    /// bind as 1 and 0.
    /// </summary>
    public class PsqlParameterCollection : List<object>
    {
        public void AddWithValue(string parameterName, object value) => Add(value is bool b ? (b ? 1 : 0) : value);
    }

    public class PsqlCommand
    {
        // ODBC date escapes, {d 'yyyy-MM-dd'} and {d' yyyy-MM-dd'}.
        static readonly Regex DateEscape = new Regex(@"\{d\s*'\s*([^']*?)\s*'\s*\}");

        public PsqlConnection Connection { get; set; }

        public string CommandText { get; set; }

        public int CommandTimeout { get; set; } = 30;

        public PsqlParameterCollection Parameters { get; } = new PsqlParameterCollection();

        /// <summary>
        /// Reads the whole result, with integers as Int32 as PSQL's INTEGER and COUNT give them.
        /// </summary>
        public PsqlDataReader ExecuteReader()
        {
            var table = new DataTable();
            try
            {
                using (var cmd = new SqliteCommand(DateEscape.Replace(CommandText, "'$1'"), Connection.Sqlite))
                {
                    cmd.CommandTimeout = CommandTimeout;
                    foreach (object value in Parameters)
                        cmd.Parameters.Add(new SqliteParameter { Value = value });
                    using (var reader = cmd.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), typeof(object));
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            table.Rows.Add(values.Select(v => v is long l ? Convert.ToInt32(l) : v).ToArray());
                        }
                    }
                }
            }
            catch (SqliteException ex) when (ex.Message.Contains("no such table"))
            {
                // Only a missing table becomes a PsqlException in this stub; every other SQLite
                // failure passes through as a SqliteException.
                throw new PsqlException("Error 12: " + ex.Message, ex);
            }
            return new PsqlDataReader(table.CreateDataReader());
        }

        public object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }
    }

    public class PsqlDataReader : DbDataReader
    {
        readonly DbDataReader rows;

        internal PsqlDataReader(DbDataReader rows) => this.rows = rows;

        public override object this[int ordinal] => rows[ordinal];
        public override object this[string name] => rows[name];
        public override int Depth => rows.Depth;
        public override int FieldCount => rows.FieldCount;
        public override bool HasRows => rows.HasRows;
        public override bool IsClosed => rows.IsClosed;
        public override int RecordsAffected => rows.RecordsAffected;
        public override void Close() => rows.Close();
        public override bool GetBoolean(int ordinal) => rows.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => rows.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => rows.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => rows.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => rows.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => rows.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => rows.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => rows.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => rows.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => rows.GetEnumerator();
        public override Type GetFieldType(int ordinal) => rows.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => rows.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => rows.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => rows.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => rows.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => rows.GetInt64(ordinal);
        public override string GetName(int ordinal) => rows.GetName(ordinal);
        public override int GetOrdinal(string name) => rows.GetOrdinal(name);
        public override DataTable GetSchemaTable() => rows.GetSchemaTable();
        public override string GetString(int ordinal) => rows.GetString(ordinal);
        public override object GetValue(int ordinal) => rows.GetValue(ordinal);
        public override int GetValues(object[] values) => rows.GetValues(values);
        public override bool IsDBNull(int ordinal) => rows.IsDBNull(ordinal);
        public override bool NextResult() => rows.NextResult();
        public override bool Read() => rows.Read();
    }
}
