// Stand-in for the host platform's SQL Server database, which cannot run here. It speaks only the
// part of the TDS protocol that SqlClient uses on the plug-in's logging path: pre-login, login and
// stored procedure calls (RPC). Each call is recorded as one row, the procedure name and each
// parameter's name and value, printed as one line on standard output and kept for a test to read.
// Start it as: SqlServer.exe <port>   (it listens on 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    /// <summary>One stored procedure call as the stand-in received it.</summary>
    public class ProcedureCall
    {
        public string Procedure { get; set; }
        public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();

        public object this[string name]
        {
            get { return Parameters.First(p => p.Key == name).Value; }
        }

        public override string ToString()
        {
            return Procedure + " " + string.Join(", ", Parameters.Select(p => p.Key + "=" + (p.Value ?? "NULL")));
        }
    }

    public class SqlServerStandIn
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<ProcedureCall> _calls = new List<ProcedureCall>();

        public SqlServerStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            var server = new SqlServerStandIn(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public List<ProcedureCall> Calls
        {
            get { lock (_calls) return _calls.ToList(); }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops the open connections, as a stopped server would.</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == PreLogin)
                        {
                            Send(stream, PreLoginReply());
                        }
                        else if (type == Login7)
                        {
                            // Any login is acknowledged whatever the user name and password,
                            // unlike SQL Server, which checks them and answers a wrong login with
                            // an error.
                            Send(stream, LoginReply(message));
                        }
                        else if (type == Rpc)
                        {
                            // The procedure is only recorded, never run, and every call is
                            // answered with return status 0 and no rows, unlike SQL Server, which
                            // executes it and can report an error.
                            ProcedureCall call = ReadCall(message);
                            lock (_calls) _calls.Add(call);
                            Console.WriteLine(call);
                            // RETURNSTATUS 0, then DONEPROC (final).
                            var reply = new MemoryStream();
                            reply.WriteByte(0x79);
                            reply.Write(BitConverter.GetBytes(0), 0, 4);
                            Done(reply, 0xFE);
                            Send(stream, reply.ToArray());
                        }
                        else
                        {
                            // Any other request, such as a SQL batch, gets an empty DONE and is
                            // not executed, unlike SQL Server.
                            var reply = new MemoryStream();
                            Done(reply, 0xFD);
                            Send(stream, reply.ToArray());
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads packets (8-byte header: type, status, big-endian length, spid, packet id, window)
        /// until one whose status ends the message; a reset-connection bit in the status is accepted.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] data = ReadExactly(stream, length - 8);
                if (data == null)
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] data)
        {
            const int maxData = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += maxData, packetId++)
            {
                int length = Math.Min(maxData, data.Length - offset);
                bool last = offset + length >= data.Length;
                var header = new byte[] { TabularResult, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
            }
            stream.Flush();
        }

        /// <summary>Option table (token, big-endian offset and length) then the options' data.</summary>
        private static byte[] PreLoginReply()
        {
            // Encryption is always answered as not supported, so only clients that accept an
            // unencrypted connection can connect; SQL Server can offer encryption.
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), // VERSION
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),                   // ENCRYPTION: not supported
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0 }),                      // INSTOPT
                new KeyValuePair<byte, byte[]>(0x03, new byte[0]),                           // THREADID
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0 })                       // MARS
            };
            var table = new MemoryStream();
            var data = new MemoryStream();
            int offset = options.Count * 5 + 1;
            foreach (var option in options)
            {
                int at = offset + (int)data.Length;
                table.Write(new byte[] { option.Key, (byte)(at >> 8), (byte)at, 0, (byte)option.Value.Length }, 0, 5);
                data.Write(option.Value, 0, option.Value.Length);
            }
            table.WriteByte(0xFF);
            data.WriteTo(table);
            return table.ToArray();
        }

        /// <summary>LOGINACK, ENVCHANGE database, collation and packet size, DONE.</summary>
        private static byte[] LoginReply(byte[] login)
        {
            // The client's TDS version (little-endian at offset 4) is acknowledged big-endian.
            byte[] version = { login[7], login[6], login[5], login[4] };
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            var reply = new MemoryStream();
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(version, 0, 4);
            WriteBVarChar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            Token(reply, 0xAD, ack.ToArray());
            Token(reply, 0xE3, EnvChange(1, Utf16(database), Utf16("master"), true));
            Token(reply, 0xE3, EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0], false));
            Token(reply, 0xE3, EnvChange(4, Utf16("4096"), Utf16("4096"), true));
            Done(reply, 0xFD);
            return reply.ToArray();
        }

        private static byte[] EnvChange(byte type, byte[] newValue, byte[] oldValue, bool characters)
        {
            int unit = characters ? 2 : 1;
            var change = new MemoryStream();
            change.WriteByte(type);
            change.WriteByte((byte)(newValue.Length / unit));
            change.Write(newValue, 0, newValue.Length);
            change.WriteByte((byte)(oldValue.Length / unit));
            change.Write(oldValue, 0, oldValue.Length);
            return change.ToArray();
        }

        private static void Token(Stream stream, byte token, byte[] data)
        {
            stream.WriteByte(token);
            stream.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
            stream.Write(data, 0, data.Length);
        }

        private static void Done(Stream stream, byte token)
        {
            stream.WriteByte(token);
            stream.Write(new byte[12], 0, 12); // status, current command, 8-byte row count
        }

        private static byte[] Utf16(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }

        private static void WriteBVarChar(Stream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            stream.Write(Utf16(text), 0, text.Length * 2);
        }

        /// <summary>ALL_HEADERS, procedure name, option flags, then each parameter's name, status, type and value.</summary>
        private static ProcedureCall ReadCall(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            var call = new ProcedureCall { Procedure = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2)) };
            reader.ReadUInt16();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                call.Parameters.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            return call;
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x24: // uniqueidentifier
                case 0x68: // bit
                case 0x26: // int
                case 0x6F: // datetime
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    if (length == 0)
                    {
                        return null;
                    }
                    byte[] value = reader.ReadBytes(length);
                    if (type == 0x24)
                    {
                        return new Guid(value);
                    }
                    if (type == 0x68)
                    {
                        return value[0] != 0;
                    }
                    if (type == 0x6F)
                    {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(BitConverter.ToUInt32(value, 4) * 10 / 3.0);
                    }
                    return length == 8 ? BitConverter.ToInt64(value, 0) : (object)BitConverter.ToInt32(value, 0);
                case 0xE7: // nvarchar
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort size = reader.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    // PLP: 8-byte total length, then chunks of 4-byte length and data, ended by a 0 chunk.
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var text = new MemoryStream();
                    for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                    {
                        byte[] part = reader.ReadBytes((int)chunk);
                        text.Write(part, 0, part.Length);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                // Only these parameter types are decoded; any other type throws here, while SQL
                // Server accepts many more.
                default:
                    throw new InvalidDataException("Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }
    }
}
