// Stand-in for the platform's SQL Server: a small TDS 7.4 listener on 127.0.0.1 that the
// framework's SqlConnection/SqlDataAdapter log in to. It answers the pre-login (no encryption),
// the login and SQL batches; each batch is answered like the host stand-in's SQL, from the first
// query entry of the host store whose match occurs in its text, and kept in HostData.Statements.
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
    public class TdsServer : IDisposable
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Reply = 0x04;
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
            w.EnvChange(0x01, database, "master");
            w.Byte(0xE3); w.UShort(8); w.Byte(0x07); w.Byte(5); w.Bytes(Collation); w.Byte(0);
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
            if (answer == null || answer.Rows.Count == 0)
                return Done(0, true);
            List<string> columns = answer.Rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var types = columns.Select(c => Column.For(answer.Rows.Select(r => r.TryGetValue(c, out object v) ? v : null))).ToList();
            var w = new TokenWriter();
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
            w.Bytes(Done(answer.Rows.Count, true));
            return w.ToArray();
        }

        static byte[] Done(long rows, bool counted)
        {
            var w = new TokenWriter();
            w.Byte(0xFD); w.UShort(counted ? 0x0010 : 0x0000); w.UShort(counted ? 0xC1 : 0x00);
            w.Bytes(BitConverter.GetBytes(rows));
            return w.ToArray();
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
