// Stand-in for Microsoft SQL Server, which can't run here: a small TDS server on 127.0.0.1 that speaks
// enough of the protocol for Mono's System.Data.SqlClient and runs each SQL batch on a SQLite file
// through Mono.Data.Sqlite. Usage: mono SqlServerStandIn.exe PORT DBFILE [SCHEMA.sql]; the schema runs
// only on a new file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        const int PacketSize = 4096;
        static SqliteConnection db;

        static void Main(string[] args)
        {
            bool isNew = !File.Exists(args[1]);
            db = new SqliteConnection("Data Source=" + args[1]);
            db.Open();
            if (isNew && args.Length > 2)
                using (var cmd = new SqliteCommand(ToSqlite(File.ReadAllText(args[2])), db))
                    cmd.ExecuteNonQuery();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // The client sends no logout: a read of 0 bytes ends the connection.
                    while (ReadMessage(stream, out byte type) is byte[] message)
                    {
                        if (type == 0x12)
                            Send(stream, PreLoginAnswer());
                        else if (type == 0x10)
                            Send(stream, LoginAnswer());
                        else if (type == 0x01)
                        {
                            // ALL_HEADERS, its total length first, then the text as UCS-2.
                            int headers = BitConverter.ToInt32(message, 0);
                            Send(stream, RunBatch(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                        }
                        else
                            Send(stream, Done(0, 0));
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Joins a client message's packets up to the one whose status has bit 0x01.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            var header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload, payload.Length))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Sends a message as packets of type 0x04; the last has status 0x01.
        /// </summary>
        static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < message.Length);
        }

        static byte[] PreLoginAnswer()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: 0x02, not supported).
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }

        static byte[] LoginAnswer()
        {
            var answer = new List<byte>();
            // ENVCHANGE, type 4: the packet size.
            var envChange = new List<byte> { 4 };
            AddBVarChar(envChange, PacketSize.ToString());
            AddBVarChar(envChange, PacketSize.ToString());
            answer.Add(0xE3);
            AddUShort(answer, envChange.Count);
            answer.AddRange(envChange);
            // LOGINACK: interface 1, TDS 7.4, program name and version.
            var loginAck = new List<byte> { 1, 0x74, 0x00, 0x00, 0x04 };
            AddBVarChar(loginAck, "SqlServerStandIn");
            loginAck.AddRange(new byte[] { 15, 0, 0x07, 0xD0 });
            answer.Add(0xAD);
            AddUShort(answer, loginAck.Count);
            answer.AddRange(loginAck);
            answer.AddRange(Done(0, 0));
            return answer.ToArray();
        }

        /// <summary>
        /// Runs one batch. Its rows go back as INT columns (COLMETADATA, ROW), then DONE with the row
        /// count; a failure as ERROR, class 16, then DONE with DONE_ERROR.
        /// </summary>
        static byte[] RunBatch(string sql)
        {
            var answer = new List<byte>();
            try
            {
                lock (db)
                    using (var cmd = new SqliteCommand(ToSqlite(sql), db))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        int count = reader.RecordsAffected;
                        if (reader.FieldCount > 0)
                        {
                            answer.Add(0x81);
                            AddUShort(answer, reader.FieldCount);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // UserType, Flags (nullable), INTN of length 4, the column name.
                                answer.AddRange(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0x26, 4 });
                                AddBVarChar(answer, reader.GetName(i));
                            }
                            for (count = 0; reader.Read(); count++)
                            {
                                answer.Add(0xD1);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (reader.IsDBNull(i))
                                        answer.Add(0);
                                    else
                                    {
                                        answer.Add(4);
                                        answer.AddRange(BitConverter.GetBytes(Convert.ToInt32(reader.GetValue(i))));
                                    }
                                }
                            }
                        }
                        answer.AddRange(Done(0x0010, count));
                    }
            }
            catch (Exception ex)
            {
                answer.Clear();
                var error = new List<byte>();
                error.AddRange(BitConverter.GetBytes(50000));
                error.Add(1);
                error.Add(16);
                AddUShort(error, ex.Message.Length);
                error.AddRange(Encoding.Unicode.GetBytes(ex.Message));
                AddBVarChar(error, "SqlServerStandIn");
                AddBVarChar(error, "");
                error.AddRange(BitConverter.GetBytes(1));
                answer.Add(0xAA);
                AddUShort(answer, error.Count);
                answer.AddRange(error);
                answer.AddRange(Done(0x0002, 0));
            }
            return answer.ToArray();
        }

        static byte[] Done(int status, long rowCount)
        {
            var done = new List<byte> { 0xFD, (byte)status, (byte)(status >> 8), 0, 0 };
            done.AddRange(BitConverter.GetBytes(rowCount));
            return done.ToArray();
        }

        static void AddUShort(List<byte> bytes, int value)
        {
            bytes.Add((byte)value);
            bytes.Add((byte)(value >> 8));
        }

        static void AddBVarChar(List<byte> bytes, string value)
        {
            bytes.Add((byte)value.Length);
            bytes.AddRange(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Turns the T-SQL that reporter_tool sends, and the schema, into SQLite's: getdate(),
        /// CAST('date' AS DATETIME), OUTPUT INSERTED.col and INT IDENTITY(1,1). Date text, as
        /// DateTime.ToString() writes it, is stored and compared as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"CAST\(('[^']*')\s+AS\s+DATETIME\)", "$1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'(\d{1,4}[-/]\d{1,2}[-/]\d{1,4}(?: [^']*)?)'", m =>
                DateTime.TryParse(m.Groups[1].Value, new CultureInfo("en-US"), DateTimeStyles.None, out DateTime date)
                    ? "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'" : m.Value);
            sql = Regex.Replace(sql, @"INT\s+IDENTITY\(1,\s*1\)", "INTEGER", RegexOptions.IgnoreCase);
            Match output = Regex.Match(sql, @"OUTPUT\s+INSERTED\.(\w+)\s*", RegexOptions.IgnoreCase);
            if (output.Success)
                sql = sql.Remove(output.Index, output.Length).TrimEnd(' ', ';') + " RETURNING " + output.Groups[1].Value;
            return sql;
        }
    }
}
