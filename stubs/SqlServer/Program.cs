// Stand-in for Microsoft SQL Server: a small TDS 7.4 server on 127.0.0.1 that hands the SQL it gets to
// SQLite (Mono.Data.Sqlite). At start it loads the schema script it is given into a fresh database in memory,
// keeping the script's procedures by name. It offers no TLS and does not check the login's SSPI token.
// Usage: mono SqlServer.exe PORT SCHEMA.sql
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    internal static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Dictionary<string, KeyValuePair<List<string>, string>> _procedures =
            new Dictionary<string, KeyValuePair<List<string>, string>>(StringComparer.OrdinalIgnoreCase);
        private static SqliteConnection _database;

        private static void Main(string[] args)
        {
            _database = new SqliteConnection("Data Source=:memory:");
            _database.Open();
            foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline))
            {
                Match procedure = Regex.Match(batch, @"^\s*CREATE\s+PROCEDURE\s+(\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (procedure.Success)
                {
                    List<string> parameters = new List<string>();
                    foreach (Match parameter in Regex.Matches(procedure.Groups[2].Value, @"@\w+"))
                    {
                        parameters.Add(parameter.Value);
                    }
                    _procedures[procedure.Groups[1].Value] = new KeyValuePair<List<string>, string>(parameters, procedure.Groups[3].Value);
                }
                else if (batch.Trim() != string.Empty)
                {
                    Execute(batch, new Dictionary<string, object>(), new BinaryWriter(new MemoryStream()), 0xFD);
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION 15.0, ENCRYPTION NOT_SUP
                        writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        WriteToken(writer, 0xE3, token => { token.Write((byte)7); token.Write((byte)5); token.Write(Collation); token.Write((byte)0); });
                        WriteToken(writer, 0xAD, token =>
                        {
                            token.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                            WriteBVarChar(token, "SQL Server stand-in");
                            token.Write(new byte[] { 15, 0, 0, 0 });
                        });
                        WriteToken(writer, 0xE3, token => { token.Write((byte)4); WriteBVarChar(token, PacketSize.ToString()); WriteBVarChar(token, PacketSize.ToString()); });
                        WriteDone(writer, 0xFD, 0, 0);
                    }
                    else if (type == 0x01 || type == 0x03)
                    {
                        Run(type, message, writer);
                    }
                    else
                    {
                        // Other message types get no reply here. SQL Server answers an attention
                        // message (type 6) with a DONE token that carries the attention flag.
                        continue;
                    }
                    WriteMessage(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
                type = header[0];
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        // A SQL batch (type 1) or an RPC (type 3); either opens with ALL_HEADERS.
        private static void Run(byte type, byte[] message, BinaryWriter writer)
        {
            MemoryStream reply = (MemoryStream)writer.BaseStream;
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            byte done = type == 0x01 ? (byte)0xFD : (byte)0xFE;
            try
            {
                if (type == 0x01)
                {
                    RunText(Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new Dictionary<string, object>(), writer, done);
                    return;
                }

                int nameLength = reader.ReadUInt16();
                // Of SQL Server's numbered system procedures, only ID 10 (sp_executesql) is known
                // here. Any other ID becomes "?", which no stored procedure matches.
                string name = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
                reader.ReadUInt16();
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < message.Length)
                {
                    string parameterName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(parameterName, ReadValue(reader)));
                }

                Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    named[parameter.Key] = parameter.Value;
                }
                if (name == "sp_executesql")
                {
                    RunText((string)parameters[0].Value, named, writer, done);
                }
                else if (name.Equals("sp_setapprole", StringComparison.OrdinalIgnoreCase))
                {
                    // sp_setapprole only answers DONE here: no application role is activated and
                    // no password is checked, unlike in SQL Server.
                    WriteDone(writer, done, 0, 0);
                }
                else
                {
                    RunProcedure(name, named, writer, done);
                }
            }
            catch (Exception ex)
            {
                reply.SetLength(0);
                WriteToken(writer, 0xAA, token =>
                {
                    // Every failure goes out as error 50000, state 1, class 16 with the
                    // exception's message, whereas SQL Server sends each error's own number.
                    token.Write(50000);
                    token.Write(new byte[] { 1, 16 });
                    token.Write((ushort)ex.Message.Length);
                    token.Write(Encoding.Unicode.GetBytes(ex.Message));
                    WriteBVarChar(token, "stand-in");
                    WriteBVarChar(token, string.Empty);
                    token.Write(1);
                });
                WriteDone(writer, done, 0x02, 0);
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                switch (reader.ReadByte())
                {
                    case 0: return null;
                    case 1: return (long)reader.ReadByte();
                    case 2: return (long)reader.ReadInt16();
                    case 4: return (long)reader.ReadInt32();
                    default: return reader.ReadInt64();
                }
            }
            if (type != 0xE7)
            {
                throw new NotSupportedException("The stand-in takes no parameters of type 0x" + type.ToString("X2"));
            }

            int maxLength = reader.ReadUInt16();
            reader.ReadBytes(Collation.Length);
            if (maxLength != 0xFFFF)
            {
                int length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            StringBuilder text = new StringBuilder();
            for (int chunk; (chunk = reader.ReadInt32()) > 0;)
            {
                text.Append(Encoding.Unicode.GetString(reader.ReadBytes(chunk)));
            }
            return text.ToString();
        }

        // "EXEC proc @Name='…'" runs that procedure; other text goes to SQLite.
        private static void RunText(string sql, Dictionary<string, object> parameters, BinaryWriter writer, byte done)
        {
            Match exec = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(\w+)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!exec.Success)
            {
                Execute(sql, parameters, writer, done);
                return;
            }
            Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only @name = value arguments are read. Positional EXEC arguments, which SQL Server
            // binds by order, are dropped, and their parameters run as NULL.
            foreach (Match argument in Regex.Matches(exec.Groups[2].Value, @"(@\w+)\s*=\s*(?:'((?:[^']|'')*)'|([^,\s]+))"))
            {
                arguments[argument.Groups[1].Value] = argument.Groups[2].Success ? argument.Groups[2].Value.Replace("''", "'") : argument.Groups[3].Value;
            }
            RunProcedure(exec.Groups[1].Value, arguments, writer, done);
        }

        private static void RunProcedure(string name, Dictionary<string, object> arguments, BinaryWriter writer, byte done)
        {
            KeyValuePair<List<string>, string> procedure;
            if (!_procedures.TryGetValue(name, out procedure))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            foreach (string parameter in procedure.Key)
            {
                object value;
                // A parameter the caller omits is bound as NULL, and declared defaults are never
                // read. SQL Server would instead use the default or raise an error for a required
                // parameter.
                parameters[parameter] = arguments.TryGetValue(parameter, out value) ? value : null;
            }
            Execute(procedure.Value, parameters, writer, done);
        }

        // Runs the SQL in SQLite and writes each result set, then the closing DONE or DONEPROC.
        private static void Execute(string sql, Dictionary<string, object> parameters, BinaryWriter writer, byte done)
        {
            // (NOLOCK) hints and IDENTITY(1,1) are cut from the text, so neither has the effect
            // SQL Server gives it.
            sql = Regex.Replace(sql, @"\(NOLOCK\)|IDENTITY\(1,1\)", string.Empty, RegexOptions.IgnoreCase);
            lock (_database)
            {
                using (SqliteCommand command = new SqliteCommand(sql, _database))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.FieldCount > 0)
                        {
                            List<object[]> rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            WriteResultSet(writer, reader, rows);
                            WriteDone(writer, done == 0xFE ? (byte)0xFF : done, 0x11, rows.Count);
                            if (!reader.NextResult())
                            {
                                break;
                            }
                        }
                        WriteDone(writer, done, 0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
        }

        // COLMETADATA and ROW tokens: whole numbers as INTN(8), everything else as NVARCHAR(MAX).
        private static void WriteResultSet(BinaryWriter writer, SqliteDataReader reader, List<object[]> rows)
        {
            bool[] integer = new bool[reader.FieldCount];
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            for (int column = 0; column < integer.Length; column++)
            {
                // Types come from the values returned, not from the columns' declarations. An
                // empty or all-NULL column therefore goes out as NVARCHAR(MAX), where SQL Server
                // sends the declared type.
                integer[column] = rows.TrueForAll(row => row[column] is long || row[column] is int || row[column] is DBNull)
                    && !rows.TrueForAll(row => row[column] is DBNull);
                writer.Write(0);
                writer.Write((ushort)0x0001);
                if (integer[column])
                {
                    writer.Write(new byte[] { 0x26, 8 });
                }
                else
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                WriteBVarChar(writer, reader.GetName(column));
            }

            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int column = 0; column < row.Length; column++)
                {
                    if (integer[column])
                    {
                        writer.Write((byte)(row[column] is DBNull ? 0 : 8));
                        if (!(row[column] is DBNull))
                        {
                            writer.Write(Convert.ToInt64(row[column]));
                        }
                    }
                    else if (row[column] is DBNull)
                    {
                        writer.Write(ulong.MaxValue);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[column]));
                        writer.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                    }
                }
            }
        }

        private static void WriteToken(BinaryWriter writer, byte type, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, byte type, ushort status, long count)
        {
            writer.Write(type);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
