// Stand-in for SQL Server for the project's jobs and tests; it is not a SQL engine.
// This file holds the TDS side: a listener on 127.0.0.1:<port> that speaks enough TDS 7.4 for the
// framework's System.Data.SqlClient (as Mono ships it): PRELOGIN (no encryption), LOGIN7 with any SQL
// login and password, SQL batches, RPCs (sp_executesql with typed parameters) and ATTENTION.
// The statements themselves are answered by Catalog.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port>");
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServerStandIn listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);

            int spid = 51;
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                TdsSession session = new TdsSession(client, spid++);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and writes the token streams that answer them.
    /// </summary>
    internal sealed class TdsSession
    {
        #region Fields

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly BinaryReader reader;
        private readonly Session session;
        private int packetSize = 4096;
        private byte packetId = 1;

        #endregion

        internal TdsSession(TcpClient client, int spid)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.reader = new BinaryReader(stream);
            this.session = new Session { Spid = spid };
        }

        #region Message loop

        internal void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Login(message); break;
                        case 0x01: Batch(message); break;
                        case 0x03: Rpc(message); break;
                        case 0x06:
                            TokenWriter attention = new TokenWriter();
                            attention.Done(0xFD, 0x20, 0);
                            Send(attention);
                            break;
                        default:
                            TokenWriter error = new TokenWriter();
                            error.Message(true, 8009, 16, "The stand-in does not take TDS message type " + type + ".", session.Spid);
                            error.Done(0xFD, 0x02, 0);
                            Send(error);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is SocketException))
                {
                    Console.Error.WriteLine("SqlServerStandIn: connection {0} closed: {1}", session.Spid, e);
                }
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>Reads packets up to the one marked end-of-message; null when the client has gone.</summary>
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                byte[] data = header.Length < 8 ? new byte[0] : reader.ReadBytes(((header[2] << 8) | header[3]) - 8);
                if (header.Length < 8 || data.Length < ((header[2] << 8) | header[3]) - 8)
                {
                    type = 0;
                    return null;
                }
                body.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        /// <summary>
        /// Sends the tokens written so far as a tabular result, cut into packets of the agreed size. When
        /// not final, the message stays open and its next packets follow.
        /// </summary>
        private void Send(TokenWriter tokens, bool final = true)
        {
            byte[] data = tokens.ToArray();
            tokens.Clear();
            int offset = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(final && offset + n >= data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(session.Spid >> 8);
                packet[5] = (byte)session.Spid;
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < data.Length);
            packetId = final ? (byte)1 : packetId;
        }

        /// <summary>True when the client has sent ATTENTION (polled while a WAITFOR runs).</summary>
        private bool AttentionArrived()
        {
            if (!client.Client.Poll(0, SelectMode.SelectRead))
            {
                return false;
            }
            byte type;
            return ReadMessage(out type) == null || type == 0x06;
        }

        #endregion

        #region Login

        /// <summary>Options VERSION (15.0.2000), ENCRYPTION (2 = ENCRYPT_NOT_SUP), INSTOPT and MARS, each as token, offset, length.</summary>
        private static TokenWriter PreLoginResponse()
        {
            TokenWriter w = new TokenWriter();
            w.Bytes(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
            return w;
        }

        private void Login(byte[] m)
        {
            // Only the login name and database are read from LOGIN7 and the password is never
            // checked, so any SQL login and password get in. SQL Server refuses a wrong password
            // with error 18456.
            int requested = BitConverter.ToInt32(m, 8);
            session.Login = LoginString(m, 40);
            string database = LoginString(m, 68);
            if (string.IsNullOrEmpty(database))
            {
                database = "master";
            }

            TokenWriter w = new TokenWriter();
            Database found = Catalog.Find(database);
            if (found == null || found.State != 0)
            {
                w.Message(true, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database), session.Spid);
                w.Message(true, 18456, 14, string.Format("Login failed for user '{0}'.", session.Login), session.Spid);
                w.Done(0xFD, 0x02, 0);
                Send(w);
                return;
            }

            session.Database = found.Name;
            w.EnvChange(1, found.Name, "master");
            w.Message(false, 5701, 0, string.Format("Changed database context to '{0}'.", found.Name), session.Spid);
            w.EnvChange(7, Collation);
            w.EnvChange(2, "us_english", "");
            w.Message(false, 5703, 0, "Changed language setting to us_english.", session.Spid);

            // LOGINACK: interface SQL_TSQL, TDS 7.4, program name, program version 15.0.2000.
            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            // LOGINACK always reports version 15.0.2000, whereas SQL Server reports its own build.
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD);
            w.UShort(ack.Length);
            w.Bytes(ack.ToArray());

            int size = requested >= 512 && requested <= 32767 ? requested : 4096;
            w.EnvChange(4, size.ToString(), "4096");
            w.Done(0xFD, 0, 0);
            Send(w);
            packetSize = size;
        }

        private static string LoginString(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at);
            int length = BitConverter.ToUInt16(m, at + 2);
            return Encoding.Unicode.GetString(m, offset, length * 2);
        }

        #endregion

        #region Requests

        private void Batch(byte[] m)
        {
            int headers = BitConverter.ToInt32(m, 0);
            string sql = Encoding.Unicode.GetString(m, headers, m.Length - headers);
            TokenWriter w = new TokenWriter();
            bool cancelled = Execute(w, sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
            if (!cancelled && w.Length == 0)
            {
                w.Done(0xFD, 0, 0);
            }
            Send(w);
        }

        private void Rpc(byte[] m)
        {
            TdsReader r = new TdsReader(m, BitConverter.ToInt32(m, 0));
            int nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
            r.UShort();     // option flags

            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (!r.End && r.Peek < 0x80)
            {
                string name = r.Unicode(r.Byte());
                r.Byte();   // status flags
                object value = r.TypedValue();
                values.Add(value);
                if (name.Length > 0)
                {
                    parameters[name] = value;
                }
            }

            TokenWriter w = new TokenWriter();
            bool cancelled = false;
            // Only sp_executesql runs a statement here. Any other procedure, named or by id, still
            // gets RETURNSTATUS 0 and a DONEPROC with no result, where SQL Server would run that
            // procedure or fail with an error if it does not exist.
            if (procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0)
            {
                cancelled = Execute(w, Convert.ToString(values[0]), parameters, true);
            }
            if (!cancelled)
            {
                w.Byte(0x79);       // RETURNSTATUS
                w.Int(0);
                w.Done(0xFE, 0, 0);
            }
            Send(w);
        }

        /// <summary>Runs each statement of a batch and writes its tokens; true when ATTENTION stopped it.</summary>
        private bool Execute(TokenWriter w, string sql, Dictionary<string, object> parameters, bool inProcedure)
        {
            byte doneToken = (byte)(inProcedure ? 0xFF : 0xFD);
            List<string> statements = Catalog.Split(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(inProcedure || i < statements.Count - 1 ? 0x01 : 0x00);
                string before = session.Database;
                Result result = Catalog.Execute(statements[i], session, parameters);

                foreach (string info in result.Messages)
                {
                    w.Message(false, 0, 0, info, session.Spid);
                }
                if (result.Wait > TimeSpan.Zero)
                {
                    // Mono's SqlClient can send a Cancel only between two reads, so while waiting a packet
                    // with an unchanged language goes out now and then; ATTENTION ends the wait.
                    DateTime until = DateTime.UtcNow + result.Wait;
                    while (DateTime.UtcNow < until)
                    {
                        w.EnvChange(2, "us_english", "us_english");
                        Send(w, false);
                        if (AttentionArrived())
                        {
                            w.Done(0xFD, 0x20, 0);
                            return true;
                        }
                        Thread.Sleep(200);
                    }
                }
                if (result.Error != null)
                {
                    // Every statement error goes out with severity 16 and the number Catalog
                    // chose. SQL Server gives each error its own severity.
                    w.Message(true, result.ErrorNumber, 16, result.Error, session.Spid);
                    w.Done(doneToken, (ushort)(more | 0x02), 0);
                    continue;
                }
                if (result.NewDatabase != null)
                {
                    w.EnvChange(1, result.NewDatabase, before);
                    w.Message(false, 5701, 0, string.Format("Changed database context to '{0}'.", result.NewDatabase), session.Spid);
                }
                if (result.Columns != null)
                {
                    w.Rowset(result.Columns, result.Rows, Collation);
                    w.Done(doneToken, (ushort)(more | 0x10), result.Rows.Count);
                }
                else
                {
                    // Statements without a rowset end with a row count of 0 and no DONE_COUNT
                    // flag. SQL Server reports the number of rows affected by INSERT, UPDATE and
                    // DELETE.
                    w.Done(doneToken, more, 0);
                }
            }
            return false;
        }

        #endregion
    }

    /// <summary>Reads the values of RPC parameters (TYPE_INFO followed by the value).</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] b;
        private int p;

        internal TdsReader(byte[] buffer, int position)
        {
            b = buffer;
            p = position;
        }

        internal bool End { get { return p >= b.Length; } }
        internal int Peek { get { return b[p]; } }
        internal byte Byte() { return b[p++]; }
        internal int UShort() { p += 2; return BitConverter.ToUInt16(b, p - 2); }
        internal int Int() { p += 4; return BitConverter.ToInt32(b, p - 4); }

        internal byte[] Bytes(int n)
        {
            byte[] result = new byte[n];
            Buffer.BlockCopy(b, p, result, 0, n);
            p += n;
            return result;
        }

        internal string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }

        /// <summary>The nullable types, strings and binaries that SqlClient sends for parameters.</summary>
        internal object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:
                    Byte();
                    int length = Byte();
                    return length == 0 ? DBNull.Value : Fixed(type, length);
                case 0x6A: case 0x6C:
                    {
                        Byte();
                        Byte();
                        int scale = Byte();
                        int n = Byte();
                        if (n == 0)
                        {
                            return DBNull.Value;
                        }
                        bool positive = Byte() == 1;
                        byte[] m = new byte[16];
                        Buffer.BlockCopy(Bytes(n - 1), 0, m, 0, n - 1);
                        return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, (byte)scale);
                    }
                case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int maxLength = UShort();
                        if (type != 0xA5 && type != 0xAD)
                        {
                            Bytes(5);
                        }
                        byte[] data;
                        if (maxLength == 0xFFFF)
                        {
                            data = Plp();
                        }
                        else
                        {
                            int n = UShort();
                            data = n == 0xFFFF ? null : Bytes(n);
                        }
                        return Text(type, data);
                    }
                default:
                    // Parameter types not listed above throw here. Run catches the exception and
                    // closes the connection, where SQL Server would accept those types.
                    throw new NotSupportedException("The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        private byte[] Plp()
        {
            long total = BitConverter.ToInt64(Bytes(8), 0);
            if (total == -1)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            int chunk;
            while ((chunk = Int()) != 0)
            {
                data.Write(Bytes(chunk), 0, chunk);
            }
            return data.ToArray();
        }

        private static object Text(byte type, byte[] data)
        {
            if (data == null)
            {
                return DBNull.Value;
            }
            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : type == 0xA7 || type == 0xAF ? (object)Encoding.GetEncoding(1252).GetString(data) : data;
        }

        private object Fixed(byte type, int length)
        {
            byte[] v = Bytes(length);
            switch (type)
            {
                case 0x24: return new Guid(v);
                case 0x68: return v[0] != 0;
                case 0x6D: return length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
                default:
                    return length == 1 ? (object)v[0] : length == 2 ? (object)BitConverter.ToInt16(v, 0) : length == 4 ? (object)BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
            }
        }
    }

    /// <summary>Writes TDS tokens (little-endian) into a buffer.</summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        internal int Length { get { return (int)buffer.Length; } }
        internal byte[] ToArray() { return buffer.ToArray(); }
        internal void Clear() { buffer.SetLength(0); }
        internal void Byte(byte value) { buffer.WriteByte(value); }
        internal void Bytes(byte[] value) { buffer.Write(value, 0, value.Length); }
        internal void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        internal void Int(int value) { Bytes(BitConverter.GetBytes(value)); }

        internal void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        internal void UsVarChar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        internal void Done(byte token, ushort status, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(0xC1);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        internal void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        internal void EnvChange(byte type, byte[] newValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length);
            Byte(type);
            Byte((byte)newValue.Length);
            Bytes(newValue);
            Byte(0);
        }

        /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
        internal void Message(bool error, int number, byte severity, string text, int spid)
        {
            string server = Environment.MachineName;
            Byte((byte)(error ? 0xAA : 0xAB));
            UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Int(number);
            Byte(1);
            Byte(severity);
            UsVarChar(text);
            BVarChar(server);
            BVarChar("");
            // The procedure name is always empty and the line number always 1. SQL Server reports
            // the procedure and the line within the batch where the message arose.
            Int(1);
        }

        /// <summary>COLMETADATA and ROW tokens; each column's type is taken from its values.</summary>
        internal void Rowset(List<string> columns, List<object[]> rows, byte[] collation)
        {
            // Column types come from the first non-null value in each column, not from a table
            // definition as in SQL Server. A column with no rows, or only nulls, is sent as
            // nvarchar, and every column is marked nullable.
            Type[] types = new Type[columns.Count];
            for (int c = 0; c < columns.Count; c++)
            {
                foreach (object[] row in rows)
                {
                    if (row[c] != null && !(row[c] is DBNull))
                    {
                        types[c] = row[c].GetType();
                        break;
                    }
                }
                types[c] = Normalize(types[c]);
            }

            Byte(0x81);
            UShort(columns.Count);
            for (int c = 0; c < columns.Count; c++)
            {
                Int(0);
                UShort(0x0001);     // nullable
                Type t = types[c];
                int size = FixedSize(t);
                if (t == typeof(string))
                {
                    Byte(0xE7);
                    // Strings are declared as nvarchar(8000) and binaries as varbinary(8000), and
                    // WriteValue cuts longer values to 8000 bytes. For a string that is 4000
                    // characters. SQL Server sends max types whole.
                    UShort(8000);
                    Bytes(collation);
                }
                else if (t == typeof(byte[]))
                {
                    Byte(0xA5);
                    UShort(8000);
                }
                else
                {
                    Byte(t == typeof(bool) ? (byte)0x68 : t == typeof(double) ? (byte)0x6D : t == typeof(DateTime) ? (byte)0x6F : t == typeof(Guid) ? (byte)0x24 : (byte)0x26);
                    Byte((byte)size);
                }
                BVarChar(columns[c]);
            }

            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int c = 0; c < columns.Count; c++)
                {
                    WriteValue(types[c], row[c]);
                }
            }
        }

        private static Type Normalize(Type t)
        {
            // Decimal and float values go out as float (8 bytes), so a client reading a decimal
            // column gets a double. SQL Server keeps decimal with its precision and scale.
            if (t == typeof(decimal) || t == typeof(float))
            {
                return typeof(double);
            }
            if (t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong))
            {
                return typeof(long);
            }
            return Array.IndexOf(new[] { typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(double), typeof(DateTime), typeof(Guid), typeof(byte[]) }, t) >= 0 ? t : typeof(string);
        }

        private static int FixedSize(Type t)
        {
            return t == typeof(bool) || t == typeof(byte) ? 1 : t == typeof(short) ? 2 : t == typeof(int) ? 4 : t == typeof(Guid) ? 16 : 8;
        }

        private void WriteValue(Type t, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (!isNull && value.GetType() != t)
            {
                try
                {
                    value = t == typeof(string) ? Convert.ToString(value) : Convert.ChangeType(value, t);
                }
                catch (Exception)
                {
                    isNull = true;
                }
            }

            if (t == typeof(string) || t == typeof(byte[]))
            {
                byte[] data = isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                UShort(data == null ? 0xFFFF : Math.Min(data.Length, 8000));
                buffer.Write(data ?? new byte[0], 0, data == null ? 0 : Math.Min(data.Length, 8000));
                return;
            }
            if (isNull)
            {
                Byte(0);
                return;
            }

            Byte((byte)FixedSize(t));
            if (t == typeof(bool)) Byte((byte)((bool)value ? 1 : 0));
            else if (t == typeof(byte)) Byte((byte)value);
            else if (t == typeof(short)) Bytes(BitConverter.GetBytes((short)value));
            else if (t == typeof(int)) Int((int)value);
            else if (t == typeof(long)) Bytes(BitConverter.GetBytes((long)value));
            else if (t == typeof(double)) Bytes(BitConverter.GetBytes((double)value));
            else if (t == typeof(Guid)) Bytes(((Guid)value).ToByteArray());
            else if (t == typeof(DateTime))
            {
                TimeSpan since = (DateTime)value - new DateTime(1900, 1, 1);
                Int((int)Math.Floor(since.TotalDays));
                Int((int)Math.Round((since.TotalDays - Math.Floor(since.TotalDays)) * 86400 * 300));
            }
        }
    }
}
