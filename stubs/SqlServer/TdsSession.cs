// SQL Server stand-in: one client connection, its TDS packets in and its token streams out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class TdsSession
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xd0, 0x00, 0x34 };

        private TcpClient _client;
        private NetworkStream _stream;
        private SqliteConnection _database;

        public TdsSession(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                using (_client)
                using (_database = Program.OpenDatabase())
                {
                    byte type;
                    byte[] data;
                    while (ReadMessage(out type, out data))
                    {
                        if (type == 0x12)
                            SendPreLogin();
                        else if (type == 0x10)
                            SendLoginAck();
                        else if (type == 0x01)
                            Answer(false, () => Execute(Encoding.Unicode.GetString(data, AllHeadersLength(data), data.Length - AllHeadersLength(data)), new Dictionary<string, object>(), 0xfd));
                        else if (type == 0x03)
                            Answer(true, () => ExecuteRpc(new BinaryReader(new MemoryStream(data, AllHeadersLength(data), data.Length - AllHeadersLength(data)), Encoding.Unicode)));
                        else
                            Send(Done(0xfd, 0x20, 0));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        private static int AllHeadersLength(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        private bool ReadMessage(out byte type, out byte[] data)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                {
                    data = null;
                    return false;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(length - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0)
                {
                    data = message.ToArray();
                    return true;
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] tokens)
        {
            for (int offset = 0; offset < tokens.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, tokens.Length - offset);
                bool last = offset + length >= tokens.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = 1;
                Array.Copy(tokens, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                if (last)
                    break;
            }
        }

        private void SendPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream header = new MemoryStream();
            MemoryStream body = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                header.Write(new byte[] { (byte)i, (byte)((offset + body.Length) >> 8), (byte)(offset + body.Length), 0, (byte)options[i].Length }, 0, 5);
                body.Write(options[i], 0, options[i].Length);
            }
            header.WriteByte(0xff);
            body.WriteTo(header);
            Send(header.ToArray());
        }

        /// <summary>
        /// Every login is acknowledged without looking at the user, the password or the requested
        /// database, unlike SQL Server, which authenticates the login first.
        /// </summary>
        private void SendLoginAck()
        {
            TokenWriter w = new TokenWriter();
            w.EnvChange(1, BVarChar("WSEventing"), BVarChar("master"));
            w.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            w.EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            byte[] program = BVarChar("SqlServer stand-in");
            w.Token(0xad, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(program).Concat(new byte[] { 15, 0, 0, 0 }).ToArray());
            w.Write(Done(0xfd, 0, 0));
            Send(w.ToArray());
        }

        /// <summary>
        /// Runs the request under the one lock of the database; a failure goes back as an ERROR token.
        /// </summary>
        private void Answer(bool rpc, Func<byte[]> run)
        {
            byte[] answer;
            try
            {
                lock (Program.Lock)
                {
                    answer = run();
                }
                if (rpc)
                    answer = answer.Concat(new byte[] { 0x79, 0, 0, 0, 0 }).Concat(Done(0xfe, 0, 0)).ToArray();
            }
            catch (Exception ex)
            {
                TokenWriter w = new TokenWriter();
                byte[] text = USVarChar(ex.Message);
                // Every failure goes out with the fixed error number 50000, state 1 and class 16
                // plus the exception's message, unlike SQL Server, which sends the number of the
                // actual error.
                w.Token(0xaa, BitConverter.GetBytes(50000).Concat(new byte[] { 1, 16 }).Concat(text)
                    .Concat(BVarChar("SqlServer stand-in")).Concat(BVarChar("")).Concat(BitConverter.GetBytes(1)).ToArray());
                w.Write(Done(rpc ? (byte)0xfe : (byte)0xfd, 2, 0));
                answer = w.ToArray();
            }
            Send(answer);
        }

        /// <summary>
        /// Runs the procedure call, or sp_executesql's statement, with the parameters sent.
        /// </summary>
        private byte[] ExecuteRpc(BinaryReader r)
        {
            ushort nameLength = r.ReadUInt16();
            // Of the procedures called by number, only number 10, sp_executesql, is recognised
            // here; SQL Server also knows the other special procedure numbers.
            string name = nameLength == 0xffff ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = new string(r.ReadChars(r.ReadByte())).TrimStart('@');
                r.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(parameter, ReadValue(r)));
            }
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                foreach (KeyValuePair<string, object> p in parameters.Skip(2))
                    values[p.Key] = p.Value;
                return Execute((string)parameters[0].Value, values, 0xff);
            }
            Procedure procedure;
            if (!Program.Procedures.TryGetValue(name.Replace("[", "").Replace("]", ""), out procedure))
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            foreach (string declared in procedure.Parameters)
                values[declared] = DBNull.Value;
            foreach (KeyValuePair<string, object> p in parameters)
                values[p.Key] = p.Value;
            return Execute(procedure.Body, values, 0xff);
        }

        /// <summary>
        /// Reads one parameter value by its TYPE_INFO.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6d: // FLTN
                case 0x6f: // DATETIMN
                    {
                        r.ReadByte();
                        byte length = r.ReadByte();
                        if (length == 0)
                            return DBNull.Value;
                        byte[] b = r.ReadBytes(length);
                        if (type == 0x6d)
                            return length == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
                        if (type == 0x6f)
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0);
                        if (type == 0x68)
                            return b[0] != 0;
                        return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? (object)BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    }
                case 0xe7: // NVARCHAR
                case 0xa7: // VARCHAR
                    {
                        ushort maxLength = r.ReadUInt16();
                        r.ReadBytes(5);
                        byte[] bytes;
                        if (maxLength == 0xffff)
                        {
                            ulong total = r.ReadUInt64();
                            if (total == ulong.MaxValue)
                                return DBNull.Value;
                            MemoryStream s = new MemoryStream();
                            for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                                s.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                            bytes = s.ToArray();
                        }
                        else
                        {
                            ushort length = r.ReadUInt16();
                            if (length == 0xffff)
                                return DBNull.Value;
                            bytes = r.ReadBytes(length);
                        }
                        return type == 0xe7 ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
                    }
                default:
                    // Parameters of any other TDS type are refused here, though SQL Server accepts
                    // them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("x2") + " is not supported by the stand-in.");
            }
        }

        /// <summary>
        /// Runs the SQL on SQLite and answers each result set, then the count of changed rows; done
        /// is the DONE token of a batch or of a statement inside a procedure call.
        /// </summary>
        private byte[] Execute(string sql, Dictionary<string, object> parameters, byte done)
        {
            if (Program.TryKeepProcedure(sql))
                return Done(done, 0, 0);
            TokenWriter w = new TokenWriter();
            // The T-SQL text runs on SQLite with only SCOPE_IDENTITY() rewritten, so a statement
            // that uses T-SQL syntax SQLite lacks fails here, where SQL Server would run it.
            using (SqliteCommand cmd = new SqliteCommand(sql.Replace("SCOPE_IDENTITY()", "last_insert_rowid()"), _database))
            {
                foreach (KeyValuePair<string, object> p in parameters)
                    cmd.Parameters.AddWithValue("@" + p.Key, p.Value);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            w.ResultSet(reader, done);
                    }
                    while (reader.NextResult());
                    w.Write(Done(done, 0x10, Math.Max(reader.RecordsAffected, 0)));
                }
            }
            return w.ToArray();
        }

        public static byte[] Done(byte token, ushort status, long count)
        {
            return new byte[] { token }.Concat(BitConverter.GetBytes(status)).Concat(new byte[2]).Concat(BitConverter.GetBytes(count)).ToArray();
        }

        public static byte[] BVarChar(string s)
        {
            return new byte[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }

        public static byte[] USVarChar(string s)
        {
            return BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }

        /// <summary>
        /// Builds a token stream.
        /// </summary>
        private class TokenWriter : MemoryStream
        {
            public void Write(byte[] bytes)
            {
                Write(bytes, 0, bytes.Length);
            }

            public void Token(byte token, byte[] body)
            {
                WriteByte(token);
                Write(BitConverter.GetBytes((ushort)body.Length));
                Write(body);
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                Token(0xe3, new byte[] { type }.Concat(newValue).Concat(oldValue).ToArray());
            }

            /// <summary>
            /// COLMETADATA, the rows and a DONE with more results to come. A column's TDS type
            /// comes from its declared SQLite type, or else from its values.
            /// </summary>
            public void ResultSet(SqliteDataReader reader, byte done)
            {
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                WriteByte(0x81);
                Write(BitConverter.GetBytes((ushort)reader.FieldCount));
                char[] kinds = new char[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string declared = (reader.GetDataTypeName(i) ?? "").ToUpperInvariant();
                    object sample = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull) && v != null);
                    kinds[i] = declared.Contains("TINYINT") ? 'b' : declared.Contains("BIGINT") ? 'l' : declared.Contains("INT") ? 'i'
                        : declared.Contains("BIT") ? 'x' : declared.Contains("DATE") || declared.Contains("TIME") ? 'd'
                        : declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? 'f'
                        : declared.Length > 0 ? 's'
                        : sample is long || sample is int ? (rows.All(row => !(row[i] is long) || (long)row[i] == (int)(long)row[i]) ? 'i' : 'l')
                        : sample is double ? 'f' : sample is DateTime ? 'd' : 's';
                    Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                    switch (kinds[i])
                    {
                        case 'b': Write(new byte[] { 0x26, 1 }); break;
                        case 'i': Write(new byte[] { 0x26, 4 }); break;
                        case 'l': Write(new byte[] { 0x26, 8 }); break;
                        case 'x': Write(new byte[] { 0x68, 1 }); break;
                        case 'd': Write(new byte[] { 0x6f, 8 }); break;
                        case 'f': Write(new byte[] { 0x6d, 8 }); break;
                        // String columns are always described as nvarchar(max) and sent in chunks,
                        // whatever length they declare, unlike SQL Server, which describes the
                        // declared type.
                        default: Write(new byte[] { 0xe7, 0xff, 0xff }.Concat(Collation).ToArray()); break;
                    }
                    Write(BVarChar(reader.GetName(i)));
                }
                foreach (object[] row in rows)
                {
                    WriteByte(0xd1);
                    for (int i = 0; i < row.Length; i++)
                        WriteValue(kinds[i], row[i]);
                }
                Write(Done(done, 0x11, rows.Count));
            }

            private void WriteValue(char kind, object value)
            {
                if (value == null || value is DBNull)
                {
                    Write(kind == 's' ? BitConverter.GetBytes(ulong.MaxValue) : new byte[] { 0 });
                    return;
                }
                switch (kind)
                {
                    case 'b': Write(new byte[] { 1, System.Convert.ToByte(value) }); break;
                    case 'i': WriteByte(4); Write(BitConverter.GetBytes(System.Convert.ToInt32(value))); break;
                    case 'l': WriteByte(8); Write(BitConverter.GetBytes(System.Convert.ToInt64(value))); break;
                    case 'x': Write(new byte[] { 1, (byte)(System.Convert.ToBoolean(value) ? 1 : 0) }); break;
                    case 'f': WriteByte(8); Write(BitConverter.GetBytes(System.Convert.ToDouble(value))); break;
                    case 'd':
                        {
                            DateTime time = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString());
                            WriteByte(8);
                            Write(BitConverter.GetBytes((time.Date - new DateTime(1900, 1, 1)).Days));
                            Write(BitConverter.GetBytes((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3)));
                            break;
                        }
                    default:
                        {
                            byte[] text = Encoding.Unicode.GetBytes(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                            Write(BitConverter.GetBytes((ulong)text.Length));
                            if (text.Length > 0)
                            {
                                Write(BitConverter.GetBytes((uint)text.Length));
                                Write(text);
                            }
                            Write(BitConverter.GetBytes(0u));
                            break;
                        }
                }
            }
        }
    }
}
