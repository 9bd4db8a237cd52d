// Stand-in for the platform's SQL Server: a small TDS 7.4 listener on 127.0.0.1 that the
// framework's SqlConnection/SqlDataAdapter log in to. It answers the pre-login (no encryption),
// the login, SQL batches and parameterised commands (RPC requests: sp_executesql with its statement
// and parameters, or a procedure by name); each is answered like the host stand-in's SQL, from the
// first query entry of the host store that matches its text (and parameters), and kept with its
// parameters in HostData.Statements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Jallevex.Host;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each accepted connection gets its own background thread that reads one whole message at a
    /// time and writes one reply message before reading the next, so a connection is answered in
    /// request order. Unlike SQL Server, nothing is executed and no credential, database name or
    /// parameter declaration is checked. Result sets are described from the answer's values rather
    /// than from a schema: Column picks each column's type from its first non-null value, RpcReader
    /// turns RPC parameters into CLR values, and TokenWriter gathers the reply tokens that Send
    /// splits into 4096-byte packets.
    /// </summary>
    public class TdsServer : IDisposable
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        volatile bool running = true;

        public int Port { get; private set; }

        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(stream, out byte type);
                        if (message == null) return;
                        switch (type)
                        {
                            case PreLogin: Send(stream, PreLoginReply()); break;
                            case Login7: Send(stream, LoginReply(message)); break;
                            case SqlBatch: Send(stream, BatchReply(BatchText(message))); break;
                            case Rpc: Send(stream, RpcReply(message)); break;
                            // Any other message type, an attention included, gets a DONE with
                            // status 0, while SQL Server acknowledges an attention with a DONE
                            // that has the DONE_ATTN bit set.
                            default: Send(stream, Done(0, false)); break;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end-of-message; null when the client has gone.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetID = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk >= payload.Length;
                var packet = new byte[chunk + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetID++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>Version 15.0, encryption not supported, no instance, no MARS.</summary>
        static byte[] PreLoginReply()
        {
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }),
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
                new KeyValuePair<byte, byte[]>(0x03, new byte[4]),
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0x00 }),
            };
            var w = new MemoryStream();
            int offset = options.Count * 5 + 1;
            foreach (var o in options)
            {
                w.WriteByte(o.Key);
                w.WriteByte((byte)(offset >> 8)); w.WriteByte((byte)offset);
                w.WriteByte((byte)(o.Value.Length >> 8)); w.WriteByte((byte)o.Value.Length);
                offset += o.Value.Length;
            }
            w.WriteByte(0xFF);
            foreach (var o in options) w.Write(o.Value, 0, o.Value.Length);
            return w.ToArray();
        }

        /// <summary>Any login is accepted: the database it names, the collation and the packet size, then the login acknowledgement.</summary>
        static byte[] LoginReply(byte[] login)
        {
            int dbOffset = BitConverter.ToUInt16(login, 68), dbLength = BitConverter.ToUInt16(login, 70);
            string database = dbLength == 0 ? "master" : Encoding.Unicode.GetString(login, dbOffset, dbLength * 2);
            var w = new TokenWriter();
            // The named database is reported as current without checking that it exists, where SQL
            // Server refuses a login to an unknown database.
            w.EnvChange(0x01, database, "master");
            w.Byte(0xE3); w.UShort(8); w.Byte(0x07); w.Byte(5); w.Bytes(Collation); w.Byte(0);
            // The packet size is always reported as 4096, whatever size the login asked for, while
            // SQL Server grants the size the client requests.
            w.EnvChange(0x04, PacketSize.ToString(), PacketSize.ToString());
            byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            w.Byte(0xAD); w.UShort(1 + 4 + 1 + name.Length + 4);
            w.Byte(0x01); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Byte((byte)(name.Length / 2)); w.Bytes(name);
            w.Bytes(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            w.Bytes(Done(0, false));
            return w.ToArray();
        }

        /// <summary>The batch's text, after its ALL_HEADERS block.</summary>
        static string BatchText(byte[] batch)
        {
            int headers = BitConverter.ToInt32(batch, 0);
            return Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
        }

        static byte[] BatchReply(string text)
        {
            QueryAnswer answer = HostData.Answer(text);
            var w = new TokenWriter();
            int count = ResultSet(w, answer);
            w.Bytes(count < 0 ? Done(0, true) : Done(count, true));
            return w.ToArray();
        }

        /// <summary>
        /// Writes the answer's columns and rows; returns the row count, or -1 when there is no result
        /// set (no answer, or one with neither rows nor columns).
        /// </summary>
        static int ResultSet(TokenWriter w, QueryAnswer answer)
        {
            if (answer == null || (answer.Rows.Count == 0 && answer.Columns.Count == 0))
                return -1;
            List<string> columns = answer.Rows.SelectMany(r => r.Keys).Concat(answer.Columns).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var types = columns.Select(c => Column.For(answer.Rows.Select(r => r.TryGetValue(c, out object v) ? v : null))).ToList();
            // Unlike SQL Server, every column is sent as nullable with no user type and no table
            // name, and its type comes from the values rather than from a declared column type.
            w.Byte(0x81); w.UShort(columns.Count);
            for (int i = 0; i < columns.Count; i++)
            {
                w.Int(0); w.UShort(0x0001);
                types[i].WriteType(w);
                w.BVarChar(columns[i]);
            }
            foreach (var row in answer.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < columns.Count; i++)
                    types[i].WriteValue(w, row.TryGetValue(columns[i], out object v) ? v : null);
            }
            return answer.Rows.Count;
        }

        /// <summary>
        /// Answers each RPC of the request: sp_executesql (procedure 10 or by name) as its statement
        /// with the parameters after the statement and their declarations, any other procedure as its
        /// name with all its parameters. A request it cannot read is refused with an error.
        /// </summary>
        static byte[] RpcReply(byte[] message)
        {
            var w = new TokenWriter();
            try
            {
                var r = new RpcReader(message, BitConverter.ToInt32(message, 0));
                do
                {
                    KeyValuePair<string, object>[] parameters;
                    string text = r.ReadCall(out parameters);
                    var named = new Dictionary<string, object>();
                    foreach (var p in parameters) named[p.Key] = p.Value;
                    int count = ResultSet(w, HostData.Answer(text, named));
                    if (count >= 0) w.Bytes(DoneToken(0xFF, 0x11, 0xC1, count));
                    // Every call reports return status 0, whatever the procedure is, where SQL
                    // Server returns the status the procedure produced.
                    w.Byte(0x79); w.Int(0);
                    w.Bytes(DoneToken(0xFE, r.More ? 0x01 : 0x00, 0xE0, 0));
                }
                while (r.NextCall());
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is FormatException)
            {
                w = new TokenWriter();
                byte[] text = Encoding.Unicode.GetBytes("RPC request not read: " + ex.Message);
                byte[] server = Encoding.Unicode.GetBytes("SqlServerStandIn");
                w.Byte(0xAA); w.UShort(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
                w.Int(8180); w.Byte(1); w.Byte(16);
                w.UShort(text.Length / 2); w.Bytes(text);
                w.Byte((byte)(server.Length / 2)); w.Bytes(server);
                w.Byte(0); w.Int(1);
                w.Bytes(DoneToken(0xFE, 0x02, 0xE0, 0));
            }
            return w.ToArray();
        }

        static byte[] DoneToken(byte token, int status, int command, long rows)
        {
            var w = new TokenWriter();
            w.Byte(token); w.UShort(status); w.UShort(command);
            w.Bytes(BitConverter.GetBytes(rows));
            return w.ToArray();
        }

        static byte[] Done(long rows, bool counted)
        {
            return DoneToken(0xFD, counted ? 0x0010 : 0x0000, counted ? 0xC1 : 0x00, rows);
        }

        public void Dispose()
        {
            running = false;
            listener.Stop();
        }

        /// <summary>The column's TDS type, chosen from its values: int, bigint, bit, decimal, datetime, float or nvarchar.</summary>
        class Column
        {
            Type type;
            byte scale;

            public static Column For(IEnumerable<object> values)
            {
                var present = values.Where(v => v != null && !(v is DBNull)).ToList();
                var c = new Column { type = present.Select(v => v.GetType()).FirstOrDefault() ?? typeof(string) };
                if (c.type == typeof(decimal)) c.scale = (byte)present.Max(v => (decimal.GetBits((decimal)v)[3] >> 16) & 0xFF);
                return c;
            }

            public void WriteType(TokenWriter w)
            {
                // Decimal columns always declare precision 38 here, and values of any type not
                // listed, such as byte, short, float or Guid, fall to nvarchar and are sent as
                // invariant-culture text rather than as their SQL types.
                if (type == typeof(int)) { w.Byte(0x26); w.Byte(4); }
                else if (type == typeof(long)) { w.Byte(0x26); w.Byte(8); }
                else if (type == typeof(bool)) { w.Byte(0x68); w.Byte(1); }
                else if (type == typeof(decimal)) { w.Byte(0x6A); w.Byte(17); w.Byte(38); w.Byte(scale); }
                else if (type == typeof(DateTime)) { w.Byte(0x6F); w.Byte(8); }
                else if (type == typeof(double)) { w.Byte(0x6D); w.Byte(8); }
                else { w.Byte(0xE7); w.UShort(8000); w.Bytes(Collation); }
            }

            public void WriteValue(TokenWriter w, object value)
            {
                bool isNull = value == null || value is DBNull;
                if (type == typeof(string) || !(type == typeof(int) || type == typeof(long) || type == typeof(bool) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(double)))
                {
                    if (isNull) { w.UShort(0xFFFF); return; }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    w.UShort(text.Length); w.Bytes(text);
                    return;
                }
                if (isNull) { w.Byte(0); return; }
                if (type == typeof(int)) { w.Byte(4); w.Int(Convert.ToInt32(value)); }
                else if (type == typeof(long)) { w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); }
                else if (type == typeof(bool)) { w.Byte(1); w.Byte((byte)(Convert.ToBoolean(value) ? 1 : 0)); }
                else if (type == typeof(double)) { w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); }
                else if (type == typeof(DateTime))
                {
                    DateTime d = Convert.ToDateTime(value);
                    w.Byte(8);
                    w.Int((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    // Scales the value up to the column's scale, then writes sign and 128-bit magnitude.
                    decimal d = Math.Round(Convert.ToDecimal(value), scale);
                    decimal scaled = decimal.Truncate(Math.Abs(d) * Pow10(scale));
                    int[] bits = decimal.GetBits(scaled);
                    w.Byte(17); w.Byte((byte)(d < 0 ? 0 : 1));
                    w.Int(bits[0]); w.Int(bits[1]); w.Int(bits[2]); w.Int(0);
                }
            }

            static decimal Pow10(int n)
            {
                decimal p = 1;
                for (int i = 0; i < n; i++) p *= 10;
                return p;
            }
        }

        /// <summary>Reads the calls of an RPC request (TDS 7.4): name or procedure ID, option flags, then the parameters.</summary>
        class RpcReader
        {
            readonly byte[] b;
            int pos;

            public RpcReader(byte[] message, int start) { b = message; pos = start; }

            /// <summary>Another call follows (after the batch flag 0xFF or the no-exec flag 0xFE).</summary>
            public bool More { get { return pos < b.Length && (b[pos] == 0xFF || b[pos] == 0xFE); } }

            public bool NextCall()
            {
                if (!More) return false;
                pos++;
                return true;
            }

            /// <summary>The call's statement (or procedure name) and its named parameters.</summary>
            public string ReadCall(out KeyValuePair<string, object>[] parameters)
            {
                int nameLength = UShort();
                string name = nameLength == 0xFFFF ? null : Unicode(nameLength * 2);
                int procID = nameLength == 0xFFFF ? UShort() : 0;
                bool executeSql = procID == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase);
                // Only ID 10 (sp_executesql) is taken among procedures named by ID; SQL Server
                // also runs the other special procedure IDs, such as sp_prepare and sp_execute.
                if (name == null && !executeSql) throw new NotSupportedException("procedure ID " + procID);
                UShort();
                var list = new List<KeyValuePair<string, object>>();
                while (pos < b.Length && !More)
                {
                    string paramName = Unicode(b[pos++] * 2);
                    // The parameter's status flags are skipped, so an output parameter gets no
                    // RETURNVALUE token back, unlike SQL Server.
                    pos++;
                    list.Add(new KeyValuePair<string, object>(paramName, Value()));
                }
                if (!executeSql)
                {
                    parameters = list.ToArray();
                    return name;
                }
                if (list.Count == 0 || !(list[0].Value is string)) throw new ArgumentException("sp_executesql without its statement");
                // The declarations string is dropped unchecked, so a parameter missing from it or
                // not declared in it is not refused as SQL Server would refuse it.
                parameters = list.Skip(2).ToArray();
                return (string)list[0].Value;
            }

            /// <summary>A parameter's TYPE_INFO and value, as the CLR value (null for NULL).</summary>
            object Value()
            {
                byte type = b[pos++];
                switch (type)
                {
                    case 0x1F: return null;
                    case 0x30: return Fixed(1, v => v[0]);
                    case 0x32: return Fixed(1, v => v[0] != 0);
                    case 0x34: return Fixed(2, v => BitConverter.ToInt16(v, 0));
                    case 0x38: return Fixed(4, v => BitConverter.ToInt32(v, 0));
                    case 0x7F: return Fixed(8, v => BitConverter.ToInt64(v, 0));
                    case 0x3B: return Fixed(4, v => BitConverter.ToSingle(v, 0));
                    case 0x3E: return Fixed(8, v => BitConverter.ToDouble(v, 0));
                    case 0x3C: case 0x7A: return Fixed(type == 0x3C ? 8 : 4, Money);
                    case 0x3D: case 0x3A: return Fixed(type == 0x3D ? 8 : 4, DateTimeValue);
                    case 0x26: pos++; return Sized(v => v.Length == 1 ? (object)v[0] : v.Length == 2 ? (object)BitConverter.ToInt16(v, 0) : v.Length == 4 ? (object)BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0));
                    case 0x68: pos++; return Sized(v => v[0] != 0);
                    case 0x6D: pos++; return Sized(v => v.Length == 4 ? (object)BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0));
                    case 0x6E: pos++; return Sized(Money);
                    case 0x6F: pos++; return Sized(DateTimeValue);
                    case 0x24: pos++; return Sized(v => new Guid(v));
                    case 0x6A: case 0x6C:
                        {
                            pos += 2;
                            byte scale = b[pos++];
                            return Sized(v => DecimalValue(v, scale));
                        }
                    case 0x28: return Sized(v => Date(v, 0));
                    case 0x29: { byte scale = b[pos++]; return Sized(v => new TimeSpan(Time(v, v.Length, scale))); }
                    case 0x2A: { byte scale = b[pos++]; return Sized(v => Date(v, v.Length - 3).AddTicks(Time(v, v.Length - 3, scale))); }
                    case 0x2B:
                        {
                            byte scale = b[pos++];
                            return Sized(v => new DateTimeOffset(Date(v, v.Length - 5).AddTicks(Time(v, v.Length - 5, scale)), TimeSpan.Zero)
                                .ToOffset(TimeSpan.FromMinutes(BitConverter.ToInt16(v, v.Length - 2))));
                        }
                    case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                        {
                            int max = UShort();
                            Encoding text = type == 0xE7 || type == 0xEF ? UnicodeAfterCollation() : type == 0xA7 || type == 0xAF ? CollationEncoding() : null;
                            byte[] v = max == 0xFFFF ? Plp() : UShortBytes();
                            return v == null ? null : text == null ? (object)v : text.GetString(v);
                        }
                    case 0x63: case 0x23: case 0x22:
                        {
                            pos += 4;
                            Encoding text = type == 0x63 ? UnicodeAfterCollation() : type == 0x23 ? CollationEncoding() : null;
                            int length = BitConverter.ToInt32(b, pos); pos += 4;
                            if (length == -1) return null;
                            byte[] v = Take(length);
                            return text == null ? (object)v : text.GetString(v);
                        }
                }
                throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));
            }

            object Fixed(int length, Func<byte[], object> read) { return read(Take(length)); }

            object Sized(Func<byte[], object> read)
            {
                int length = b[pos++];
                return length == 0 ? null : read(Take(length));
            }

            byte[] UShortBytes()
            {
                int length = UShort();
                return length == 0xFFFF ? null : Take(length);
            }

            /// <summary>A partially length-prefixed value: total length (or unknown), then chunks up to a zero-length one.</summary>
            byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(b, pos); pos += 8;
                if (total == ulong.MaxValue) return null;
                var v = new MemoryStream();
                for (int chunk = BitConverter.ToInt32(b, pos); chunk != 0; chunk = BitConverter.ToInt32(b, pos))
                {
                    pos += 4;
                    v.Write(Take(chunk), 0, chunk);
                }
                pos += 4;
                return v.ToArray();
            }

            /// <summary>The ANSI code page of the collation's locale (its first 20 bits).</summary>
            Encoding CollationEncoding()
            {
                int lcid = (BitConverter.ToInt32(b, pos)) & 0xFFFFF;
                pos += 5;
                try { return Encoding.GetEncoding(System.Globalization.CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage); }
                catch (Exception) { return Encoding.GetEncoding(1252); }
            }

            Encoding UnicodeAfterCollation()
            {
                pos += 5;
                return Encoding.Unicode;
            }

            static object Money(byte[] v)
            {
                long units = v.Length == 4 ? BitConverter.ToInt32(v, 0) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4);
                return units / 10000m;
            }

            static object DateTimeValue(byte[] v)
            {
                if (v.Length == 4)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToInt32(v, 4) / 0.3));
            }

            static object DecimalValue(byte[] v, byte scale)
            {
                var magnitude = new byte[16];
                Buffer.BlockCopy(v, 1, magnitude, 0, Math.Min(v.Length - 1, 12));
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), v[0] == 0, scale);
            }

            static DateTime Date(byte[] v, int offset)
            {
                return new DateTime(1, 1, 1).AddDays(v[offset] | (v[offset + 1] << 8) | (v[offset + 2] << 16));
            }

            /// <summary>Ticks of a time stored in length bytes as units of 10^-scale seconds.</summary>
            static long Time(byte[] v, int length, byte scale)
            {
                long units = 0;
                for (int i = length - 1; i >= 0; i--) units = (units << 8) | v[i];
                for (int i = scale; i < 7; i++) units *= 10;
                return units;
            }

            int UShort() { int v = b[pos] | (b[pos + 1] << 8); pos += 2; return v; }

            string Unicode(int bytes) { return Encoding.Unicode.GetString(Take(bytes)); }

            byte[] Take(int count)
            {
                if (count < 0 || pos + count > b.Length) throw new IndexOutOfRangeException("value beyond the request");
                var v = new byte[count];
                Buffer.BlockCopy(b, pos, v, 0, count);
                pos += count;
                return v;
            }
        }

        class TokenWriter
        {
            readonly MemoryStream s = new MemoryStream();
            public void Byte(byte b) { s.WriteByte(b); }
            public void Bytes(byte[] b) { s.Write(b, 0, b.Length); }
            public void UShort(int v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); }
            public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
            public void BVarChar(string text) { Byte((byte)text.Length); Bytes(Encoding.Unicode.GetBytes(text)); }
            public void EnvChange(byte type, string value, string old)
            {
                Byte(0xE3); UShort(1 + 1 + value.Length * 2 + 1 + old.Length * 2); Byte(type);
                BVarChar(value); BVarChar(old);
            }
            public byte[] ToArray() { return s.ToArray(); }
        }
    }
}
