// Stand-in for SQL Server's network side: enough TDS 7.4 (prelogin, login, SQL batch,
// sp_executesql, attention) for System.Data.SqlClient and SMO's ServerConnection with
// Encrypt=False. Any login is taken; every statement goes to ServerState.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private ServerState state;
        private TcpListener listener;

        public TdsServer(ServerState state)
        {
            this.state = state;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            Task.Run(AcceptLoop);
            return ((IPEndPoint)this.listener.LocalEndpoint).Port;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client = await this.listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        WriteMessage(stream, Answer(type, message));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void WriteMessage(Stream stream, byte[] tokens)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, tokens.Length - offset);
                bool last = offset + length == tokens.Length;
                int total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 51, packetId++, 0 });
                stream.Write(tokens, offset, length);
                offset += length;
            }
            while (offset < tokens.Length);
            stream.Flush();
        }

        private byte[] Answer(byte type, byte[] message)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
            switch (type)
            {
                case 0x12:
                    WritePrelogin(w);
                    break;
                case 0x10:
                    // Any login gets a LOGINACK here, whatever the user and password. A real SQL
                    // Server answers a wrong login with an error and closes the connection.
                    WriteLoginAck(w);
                    break;
                case 0x06:
                    // An attention gets only a DONE with the attention flag, and nothing is
                    // stopped, because each batch runs to its end before the next message is read.
                    // A real server cancels the running request.
                    WriteDone(w, 0xFD, 0x20, 0, 0);
                    break;
                case 0x01:
                    {
                        int start = BitConverter.ToInt32(message, 0);
                        string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
                        Execute(w, sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), 0xFD);
                    }
                    break;
                case 0x03:
                    {
                        string sql;
                        Dictionary<string, object> parameters;
                        if (ReadExecuteSql(message, out sql, out parameters))
                        {
                            Execute(w, sql, parameters, 0xFF);
                        }
                        else
                        {
                            // Only sp_executesql called by its procedure id is run. SQL Server
                            // runs any stored procedure, whether called by name or by id.
                            WriteError(w, "The SQL Server stand-in runs no procedure but sp_executesql with nvarchar parameters.", 0xFF);
                        }
                        w.Write((byte)0x79);
                        w.Write(0);
                        WriteDone(w, 0xFE, 0, 0, 0);
                    }
                    break;
                default:
                    WriteError(w, "The SQL Server stand-in takes no TDS message of type " + type + ".", 0xFD);
                    break;
            }
            w.Flush();
            return ms.ToArray();
        }

        private void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters, byte doneToken)
        {
            ResultSet result;
            try
            {
                result = this.state.Execute(sql, parameters);
            }
            catch (StatementException e)
            {
                WriteError(w, e.Message, doneToken);
                return;
            }
            WriteResult(w, result);
            WriteDone(w, doneToken, 0x10, 0xC1, result.Rows.Count);
        }

        /// <summary>
        /// Reads an RPC message that calls sp_executesql: its statement and its named values.
        /// </summary>
        private static bool ReadExecuteSql(byte[] message, out string sql, out Dictionary<string, object> parameters)
        {
            sql = null;
            parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                return false;
            }
            r.ReadUInt16();
            List<string> values = new List<string>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != 0xE7)
                {
                    return false;
                }
                ushort maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                string value = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortString(r);
                if (values.Count >= 2)
                {
                    parameters[name] = value;
                }
                values.Add(value);
            }
            sql = values.Count > 0 ? values[0] : null;
            return sql != null;
        }

        private static string ReadShortString(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream bytes = new MemoryStream();
            uint chunk;
            while ((chunk = r.ReadUInt32()) != 0)
            {
                bytes.Write(r.ReadBytes((int)chunk));
            }
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        private static void WritePrelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                w.Write(option);
            }
        }

        private static void WriteLoginAck(BinaryWriter w)
        {
            byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(program.Length / 2));
            w.Write(program);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            WriteEnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            WriteEnvChange(w, 1, "master", "master");
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)collation.Length);
            w.Write(collation);
            w.Write((byte)0);
            WriteDone(w, 0xFD, 0, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            w.Write(type);
            WriteBVarChar(w, newValue);
            WriteBVarChar(w, oldValue);
        }

        private static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static void WriteError(BinaryWriter w, string message, byte doneToken)
        {
            string server = "127.0.0.1";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // Every error goes out as number 50000 with severity 16. SQL Server gives each error
            // its own number, state and severity.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, string.Empty);
            w.Write(1);
            WriteDone(w, doneToken, 0x02, 0, 0);
        }

        /// <summary>
        /// Writes COLMETADATA and a ROW a row. Each column's type follows its first value: int,
        /// bigint, bit, uniqueidentifier, or nvarchar(max) for strings.
        /// </summary>
        private static void WriteResult(BinaryWriter w, ResultSet result)
        {
            Type[] types = new Type[result.Columns.Length];
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Length);
            for (int c = 0; c < types.Length; c++)
            {
                object first = result.Rows.Count > 0 ? result.Rows[0][c] : null;
                // Each column's type comes from the first row's value, and a column with no rows
                // or a null first value goes out as nvarchar(max). SQL Server sends the column's
                // declared type, whatever the rows hold.
                types[c] = first == null ? typeof(string) : first.GetType();
                w.Write(0);
                w.Write((ushort)0x0001);
                if (types[c] == typeof(string))
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)0xFFFF);
                    w.Write(collation);
                }
                else
                {
                    w.Write(types[c] == typeof(Guid) ? (byte)0x24 : types[c] == typeof(bool) ? (byte)0x68 : (byte)0x26);
                    w.Write((byte)FixedLength(types[c]));
                }
                WriteBVarChar(w, result.Columns[c]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++)
                {
                    WriteValue(w, types[c], row[c]);
                }
            }
        }

        private static int FixedLength(Type type)
        {
            return type == typeof(Guid) ? 16 : type == typeof(bool) ? 1 : type == typeof(long) ? 8 : 4;
        }

        private static void WriteValue(BinaryWriter w, Type type, object value)
        {
            if (type == typeof(string))
            {
                if (value == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] bytes = Encoding.Unicode.GetBytes((string)value);
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                return;
            }
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)FixedLength(type));
            if (value is Guid guid)
            {
                w.Write(guid.ToByteArray());
            }
            else if (value is bool flag)
            {
                w.Write(flag ? (byte)1 : (byte)0);
            }
            else if (value is long big)
            {
                w.Write(big);
            }
            else
            {
                w.Write((int)value);
            }
        }
    }
}
