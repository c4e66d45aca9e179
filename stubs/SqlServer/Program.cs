// Stand-in for SQL Server: speaks the part of TDS 7.4 that Microsoft.Data.SqlClient 2.1 uses for
// the logger's jobs on 127.0.0.1:14330, and runs the statements it receives on SQLite, one file
// per database name in its working folder.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melrinix.Logger.Stubs.SqlServer
{
    public static class Program
    {
        public static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 14330);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:14330");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads its messages and answers them with token streams.
    /// </summary>
    public class Session
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly NetworkStream _stream;
        private readonly MemoryStream _reply = new MemoryStream();
        private readonly BinaryWriter _out;
        private SqliteConnection _db;

        public Session(NetworkStream stream)
        {
            _stream = stream;
            _out = new BinaryWriter(_reply, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte[] message;
                while ((message = ReadMessage(out var type)) != null)
                {
                    var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: Login(message); break;
                        case 0x01: SkipHeaders(reader); Execute(Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new List<(string, object)>(), false); break;
                        case 0x03: Rpc(reader); break;
                        case 0x0E: Transaction(reader); break;
                        case 0x06: WriteDone(Done, 0x20, 0, 0); break;
                    }
                    Send();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Connection closed: {e.Message}");
            }
            _db?.Dispose();
        }

        /// <summary>
        /// Joins the packets of one message; null once the client has closed the connection.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header))
                    return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(data))
                    return null;
                body.Write(data);
            } while ((header[1] & 0x01) == 0);
            return body.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Sends what has been written to the reply as tabular result packets of at most 4096 bytes.
        /// </summary>
        private void Send()
        {
            var data = _reply.ToArray();
            byte packetId = 1;
            var offset = 0;
            do
            {
                var size = Math.Min(4088, data.Length - offset);
                var last = offset + size == data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                _stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
            _reply.SetLength(0);
        }

        private void Prelogin()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then the terminator.
            _out.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
            _out.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login name and password is accepted without being read, whereas SQL Server refuses a
        /// login it cannot authenticate; the database named in the login opens as a SQLite file in
        /// the working folder, created if absent, where SQL Server refuses an unknown database.
        /// </summary>
        private void Login(byte[] login)
        {
            var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            _db = new SqliteConnection($"Data Source={database}.db");
            _db.Open();
            Console.WriteLine($"Login to {database}");

            var name = Encoding.Unicode.GetBytes(database);
            EnvChange(1, name, new byte[0], true);
            EnvChange(7, _collation, new byte[0], false);
            var server = "SqlServer stand-in";
            _out.Write((byte)0xAD);
            _out.Write((ushort)(1 + 4 + 1 + server.Length * 2 + 4));
            _out.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarchar(server);
            _out.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(Done, 0, 0, 0);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool characters)
        {
            var factor = characters ? 2 : 1;
            _out.Write((byte)0xE3);
            _out.Write((ushort)(3 + newValue.Length + oldValue.Length));
            _out.Write(type);
            _out.Write((byte)(newValue.Length / factor));
            _out.Write(newValue);
            _out.Write((byte)(oldValue.Length / factor));
            _out.Write(oldValue);
        }

        private static void SkipHeaders(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadUInt32();
        }

        /// <summary>
        /// Transaction manager requests: begin, commit and rollback, on the SQLite connection.
        /// </summary>
        private void Transaction(BinaryReader reader)
        {
            SkipHeaders(reader);
            var request = reader.ReadUInt16();
            // The descriptor is always 1, whereas SQL Server gives each transaction its own.
            var descriptor = BitConverter.GetBytes(1L);
            // Only begin (5) and commit (7) are told apart; every other request, such as a save
            // point, runs as ROLLBACK, unlike SQL Server.
            var (sql, envChange) = request == 5 ? ("BEGIN IMMEDIATE", 8) : request == 7 ? ("COMMIT", 9) : ("ROLLBACK", 10);
            Console.WriteLine($"Transaction: {sql}");
            try
            {
                using var command = _db.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                WriteError(e.Message);
            }
            if (envChange == 8)
                EnvChange(8, descriptor, new byte[0], false);
            else
                EnvChange((byte)envChange, new byte[0], descriptor, false);
            WriteDone(Done, 0, 0, 0);
        }

        /// <summary>
        /// sp_executesql: the statement, its declarations, then the parameters under their own names.
        /// </summary>
        private void Rpc(BinaryReader reader)
        {
            SkipHeaders(reader);
            var nameLength = reader.ReadUInt16();
            if (nameLength == 0xFFFF)
                reader.ReadUInt16();
            else
                reader.ReadBytes(nameLength * 2);
            reader.ReadUInt16();

            var parameters = new List<(string, object)>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                parameters.Add((name, ReadValue(reader)));
            }
            Execute((string)parameters[0].Item2, parameters.GetRange(2, parameters.Count - 2), true);
        }

        /// <summary>
        /// Only these three parameter types are read; any other throws, and Run then closes the
        /// connection, while SQL Server accepts every TDS type.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26:
                    reader.ReadByte();
                    var length = reader.ReadByte();
                    return length == 0 ? null : length == 4 ? reader.ReadInt32() : length == 8 ? reader.ReadInt64() : (object)(long)reader.ReadByte();
                case 0x2B:
                    var scale = reader.ReadByte();
                    length = reader.ReadByte();
                    if (length == 0)
                        return null;
                    var time = reader.ReadBytes(length - 5);
                    long units = 0;
                    for (var i = time.Length - 1; i >= 0; i--)
                        units = units << 8 | time[i];
                    var days = reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadByte() << 16;
                    var offset = TimeSpan.FromMinutes(reader.ReadInt16());
                    var ticks = days * TimeSpan.TicksPerDay + units * (long)Math.Pow(10, 7 - scale);
                    return new DateTimeOffset(ticks, TimeSpan.Zero).ToOffset(offset);
                case 0xE7:
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var size = reader.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                        text.Write(reader.ReadBytes((int)chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2}");
            }
        }

        /// <summary>
        /// The T-SQL that EF Core 6 sends for the logger, in the form SQLite takes.
        /// </summary>
        private static string Translate(string sql)
        {
            // Only these textual rewrites are made, and any other T-SQL reaches SQLite as sent, so
            // a statement SQL Server would run can fail here.
            sql = sql.Replace("SET NOCOUNT ON;", "").Replace("bigint NOT NULL IDENTITY", "INTEGER NOT NULL").Replace("nvarchar(max)", "nvarchar")
                .Replace("@@ROWCOUNT", "changes()").Replace("scope_identity()", "last_insert_rowid()");
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"OBJECT_ID\('\[?(\w+)\]?'\)", "(SELECT 1 FROM sqlite_master WHERE name = '$1')");
            sql = Regex.Replace(sql, @"SELECT TOP\((@\w+)\)([^;]*)", "SELECT$2 LIMIT $1");
            return Regex.Replace(sql, @"DECLARE @inserted0[^;]*;\s*MERGE (\S+) USING \(\s*VALUES (.*?)\) AS i \((.*?), _Position\).*?OUTPUT INSERTED\.(\S+?),.*?ORDER BY [^;]*;",
                m => $"INSERT INTO {m.Groups[1]} ({m.Groups[3]}) VALUES {Regex.Replace(m.Groups[2].Value, @", \d+\)", ")")} RETURNING {m.Groups[4]};",
                RegexOptions.Singleline);
        }

        private void Execute(string received, List<(string, object)> parameters, bool rpc)
        {
            var sql = Translate(received);
            Console.WriteLine($"Received: {received}\nRan: {sql}");
            var doneToken = rpc ? DoneInProc : Done;
            var affected = 0;
            var status = DoneCount;
            try
            {
                using var command = _db.CreateCommand();
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value is DateTimeOffset date ? date.ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz") : value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        WriteDone(doneToken, DoneMore | DoneCount, 0xC1, WriteResultSet(reader));
                } while (reader.NextResult());
                affected = Math.Max(reader.RecordsAffected, 0);
            }
            catch (SqliteException e)
            {
                Console.WriteLine($"Error: {e.Message}");
                WriteError(e.Message);
                status = DoneError;
            }
            if (rpc)
            {
                WriteDone(DoneInProc, (ushort)(status | DoneMore), 0, affected);
                _out.Write((byte)0x79);
                _out.Write(0);
                WriteDone(DoneProc, (ushort)(status & DoneError), 0, 0);
            }
            else
            {
                WriteDone(Done, status, 0, affected);
            }
        }

        /// <summary>
        /// COLMETADATA with a type for each column's declared type, then a ROW for each row.
        /// </summary>
        private int WriteResultSet(SqliteDataReader reader)
        {
            var types = new char[reader.FieldCount];
            _out.Write((byte)0x81);
            _out.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var declared = reader.GetDataTypeName(i).ToLowerInvariant();
                // The TDS type comes only from the declared type's name: "int" gives a 4-byte
                // integer, any other name containing "int" an 8-byte one, "datetimeoffset" a
                // datetimeoffset, and all else nvarchar(max), whereas SQL Server reports each
                // column's own type.
                types[i] = declared == "int" ? 'i' : declared.Contains("int") ? 'l' : declared == "datetimeoffset" ? 'd' : 's';
                _out.Write(0);
                _out.Write((ushort)0x0001);
                switch (types[i])
                {
                    case 'i': _out.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': _out.Write(new byte[] { 0x26, 8 }); break;
                    case 'd': _out.Write(new byte[] { 0x2B, 7 }); break;
                    default: _out.Write((byte)0xE7); _out.Write((ushort)0xFFFF); _out.Write(_collation); break;
                }
                BVarchar(reader.GetName(i));
            }

            var rows = 0;
            for (; reader.Read(); rows++)
            {
                _out.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var isNull = reader.IsDBNull(i);
                    switch (types[i])
                    {
                        case 'i': _out.Write((byte)(isNull ? 0 : 4)); if (!isNull) _out.Write(reader.GetInt32(i)); break;
                        case 'l': _out.Write((byte)(isNull ? 0 : 8)); if (!isNull) _out.Write(reader.GetInt64(i)); break;
                        case 'd':
                            _out.Write((byte)(isNull ? 0 : 10));
                            if (isNull)
                                break;
                            var value = DateTimeOffset.Parse(reader.GetString(i), CultureInfo.InvariantCulture);
                            var utc = value.UtcDateTime;
                            var units = utc.TimeOfDay.Ticks;
                            var days = (int)(utc.Date.Ticks / TimeSpan.TicksPerDay);
                            _out.Write(BitConverter.GetBytes(units), 0, 5);
                            _out.Write(BitConverter.GetBytes(days), 0, 3);
                            _out.Write((short)value.Offset.TotalMinutes);
                            break;
                        default:
                            if (isNull)
                            {
                                _out.Write(ulong.MaxValue);
                                break;
                            }
                            var text = Encoding.Unicode.GetBytes(reader.GetValue(i).ToString());
                            _out.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                _out.Write(text.Length);
                                _out.Write(text);
                            }
                            _out.Write(0);
                            break;
                    }
                }
            }
            return rows;
        }

        private void WriteError(string message)
        {
            var server = "SqlServer";
            _out.Write((byte)0xAA);
            _out.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            _out.Write(50000);
            _out.Write((byte)1);
            _out.Write((byte)16);
            _out.Write((ushort)message.Length);
            _out.Write(Encoding.Unicode.GetBytes(message));
            BVarchar(server);
            BVarchar("");
            _out.Write(1);
        }

        private void WriteDone(byte token, ushort status, ushort command, long count)
        {
            _out.Write(token);
            _out.Write(status);
            _out.Write(command);
            _out.Write(count);
        }

        private void BVarchar(string text)
        {
            _out.Write((byte)text.Length);
            _out.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
