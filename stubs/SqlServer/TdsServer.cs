// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1 that
// System.Data.SqlClient talks to unchanged (pre-login without encryption, login, SQL batches,
// sp_executesql RPC calls, transactions). Every statement goes to SQLite through Mono.Data.Sqlite,
// after TSqlTranslator rewrites what SQLite lacks. One SQLite connection per client connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string connectionString;

        public TdsServer(int port, string databaseFile, string schemaFile)
        {
            TSqlTranslator.RegisterFunctions();
            // WAL (set as each connection opens) and a busy timeout let several connections work at once.
            connectionString = "Data Source=" + databaseFile + ";Journal Mode=WAL";
            bool isNew = !File.Exists(databaseFile);
            using (var db = Open())
            {
                if (isNew)
                    foreach (var statement in TSqlTranslator.Split(File.ReadAllText(schemaFile)))
                        using (var cmd = new SqliteCommand(TSqlTranslator.Translate(statement), db))
                            cmd.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Accepts clients on a background thread, each served on its own thread.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try { new Session(client, Open()).Run(); }
                        catch (Exception ex) { Console.Error.WriteLine(ex.Message); client.Close(); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private SqliteConnection Open()
        {
            var db = new SqliteConnection(connectionString);
            db.Open();
            using (var cmd = new SqliteCommand("PRAGMA busy_timeout=30000;", db))
                cmd.ExecuteNonQuery();
            return db;
        }
    }

    internal class Session
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
        const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const ushort ProcSpExecuteSql = 10;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly SqliteConnection db;
        private int packetSize = 4096;
        private long transactionId;

        public Session(TcpClient client, SqliteConnection db)
        {
            this.client = client;
            this.db = db;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = readMessage(out type)) != null)
                {
                    var output = new TdsWriter();
                    switch (type)
                    {
                        case PreLogin: writePreLogin(output); break;
                        case Login7: writeLogin(new TdsReader(message), output); break;
                        case SqlBatch: sqlBatch(new TdsReader(message), output); break;
                        case Rpc: rpc(new TdsReader(message), output); break;
                        case TransactionManager: transaction(new TdsReader(message), output); break;
                        case Attention: output.Done(TokenDone, DoneAttention, 0); break;
                        // Bulk load messages from SqlBulkCopy, and any other type, close the
                        // connection in this stub, whereas SQL Server serves them.
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                    output.Send(stream, packetSize);
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally
            {
                db.Dispose();
                client.Close();
            }
        }

        /// <summary>Reads packets up to the one marked end of message; null once the client leaves.</summary>
        private byte[] readMessage(out byte type)
        {
            var body = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = readExactly(8);
                if (header == null) return null;
                type = header[0];
                var data = readExactly(((header[2] << 8) | header[3]) - 8);
                if (data == null) return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        private byte[] readExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
            return buffer;
        }

        /// <summary>
        /// Encryption is answered as unsupported, so a client whose connection string requires
        /// encryption cannot connect, unlike SQL Server, which negotiates TLS.
        /// </summary>
        private static void writePreLogin(TdsWriter output)
        {
            // Options VERSION, ENCRYPTION (not supported, so no TLS starts), INSTOPT, THREADID, MARS.
            var options = new[] { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                output.Byte((byte)i);
                output.BigEndianUShort(offset);
                output.BigEndianUShort(options[i].Length);
                offset += options[i].Length;
            }
            output.Byte(0xFF);
            foreach (var option in options) output.Bytes(option);
        }

        /// <summary>
        /// Accepts every login without reading the user name or password, unlike SQL Server, which
        /// checks them. The requested database is only echoed back, as every database name reaches
        /// the same SQLite file.
        /// </summary>
        private void writeLogin(TdsReader login, TdsWriter output)
        {
            login.Position = 8;
            packetSize = login.Int();
            login.Position = 68;
            int databaseOffset = login.UShort(), databaseLength = login.UShort();
            login.Position = databaseOffset;
            var database = databaseLength > 0 ? login.Unicode(databaseLength) : "master";

            output.Token(0xE3, t => { t.Byte(1); t.BVarChar(database); t.BVarChar("master"); });
            output.Token(0xE3, t => { t.Byte(7); t.Byte((byte)Collation.Length); t.Bytes(Collation); t.Byte(0); });
            // The acknowledgement always names TDS 7.4, whatever version the client asked for,
            // whereas SQL Server answers with the version both sides agree on.
            output.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("SQL Server stand-in");
                t.Bytes(new byte[] { 11, 0, 0, 0 });
            });
            var size = packetSize.ToString(CultureInfo.InvariantCulture);
            output.Token(0xE3, t => { t.Byte(4); t.BVarChar(size); t.BVarChar(size); });
            output.Done(TokenDone, 0, 0);
        }

        private static void skipAllHeaders(TdsReader request)
        {
            int start = request.Position;
            request.Position = start + request.Int();
        }

        private void sqlBatch(TdsReader request, TdsWriter output)
        {
            skipAllHeaders(request);
            var sql = request.Unicode(request.Remaining / 2);
            try
            {
                execute(sql, new List<SqliteParameter>(), output, false);
            }
            catch (Exception ex)
            {
                output.Error(ex.Message);
                output.Done(TokenDone, DoneError, 0);
            }
        }

        private void rpc(TdsReader request, TdsWriter output)
        {
            try
            {
                // Commands of CommandType.StoredProcedure arrive with the procedure's name and are
                // refused here, unlike SQL Server, which runs them.
                skipAllHeaders(request);
                // SqlClient names sp_executesql by its procedure id.
                if (request.UShort() != 0xFFFF || request.UShort() != ProcSpExecuteSql)
                    throw new NotSupportedException("Only sp_executesql is supported.");
                request.UShort();

                var values = new List<SqliteParameter>();
                while (request.Remaining > 0)
                {
                    var name = request.BVarChar();
                    // The parameter's status flags are skipped, so output parameters are never
                    // returned, unlike SQL Server, which sends their values back to SqlClient.
                    request.Byte();
                    values.Add(new SqliteParameter(name, readParameterValue(request)));
                }
                // sp_executesql takes the statement, then the parameters' declarations, then their values.
                execute((string)values[0].Value, values.Skip(2).ToList(), output, true);
                output.Byte(0x79);
                output.Int(0);
                output.Done(TokenDoneProc, 0, 0);
            }
            catch (Exception ex)
            {
                output.Error(ex.Message);
                output.Done(TokenDoneProc, DoneError, 0);
            }
        }

        /// <summary>Reads one RPC parameter's TYPE_INFO and value, as the value SQLite stores.</summary>
        private static object readParameterValue(TdsReader request)
        {
            // Only integer, bit, datetime and Unicode string parameters are read. Decimal, float,
            // binary, guid, date or varchar parameters throw here, where SQL Server accepts them.
            byte type = request.Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMN
                    request.Byte();
                    int length = request.Byte();
                    if (length == 0) return DBNull.Value;
                    var data = request.Bytes(length);
                    if (type == 0x6F)
                        return BaseDate.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0)
                            .ToString(TSqlTranslator.DateTimeFormat, CultureInfo.InvariantCulture);
                    long value = 0;
                    for (int i = length - 1; i >= 0; i--) value = (value << 8) | data[i];
                    // Sign-extend the smaller integer types.
                    return length < 8 ? (value << (64 - 8 * length)) >> (64 - 8 * length) : value;
                case 0xE7: // NVARCHAR
                    request.UShort();
                    request.Bytes(Collation.Length);
                    int byteLength = request.UShort();
                    return byteLength == 0xFFFF ? (object)DBNull.Value : request.Unicode(byteLength / 2);
                case 0x63: // NTEXT, for statements longer than 4000 characters
                    request.Int();
                    request.Bytes(Collation.Length);
                    int textLength = request.Int();
                    return textLength < 0 ? (object)DBNull.Value : request.Unicode(textLength / 2);
                default:
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", type));
            }
        }

        private void transaction(TdsReader request, TdsWriter output)
        {
            skipAllHeaders(request);
            int requestType = request.UShort();
            var descriptor = BitConverter.GetBytes(transactionId);
            try
            {
                switch (requestType)
                {
                    case 5: // TM_BEGIN_XACT
                        // SqlClient's isolation level is not read. BEGIN IMMEDIATE takes SQLite's
                        // write lock on the whole file at once, unlike SQL Server, which locks
                        // rows or pages as statements run.
                        run("BEGIN IMMEDIATE");
                        descriptor = BitConverter.GetBytes(++transactionId);
                        output.Token(0xE3, t => { t.Byte(8); t.Byte(8); t.Bytes(descriptor); t.Byte(0); });
                        break;
                    case 7: // TM_COMMIT_XACT
                    case 8: // TM_ROLLBACK_XACT
                        run(requestType == 7 ? "COMMIT" : "ROLLBACK");
                        output.Token(0xE3, t => { t.Byte((byte)(requestType == 7 ? 9 : 10)); t.Byte(0); t.Byte(8); t.Bytes(descriptor); });
                        break;
                    // Save points and distributed transactions end here as errors, where SQL
                    // Server supports them.
                    default:
                        throw new NotSupportedException("Transaction request " + requestType + " is not supported.");
                }
                output.Done(TokenDone, 0, 0);
            }
            catch (Exception ex)
            {
                output.Error(ex.Message);
                output.Done(TokenDone, DoneError, 0);
            }
        }

        private void run(string sql)
        {
            using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs each statement of the batch and writes its result set, if any, and its DONE token.
        /// </summary>
        private void execute(string sql, List<SqliteParameter> parameters, TdsWriter output, bool inProcedure)
        {
            var statements = TSqlTranslator.Split(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                using (var cmd = new SqliteCommand(TSqlTranslator.Translate(statements[i]), db))
                {
                    foreach (var parameter in parameters)
                        cmd.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
                    using (var reader = cmd.ExecuteReader())
                    {
                        bool isSelect = reader.FieldCount > 0;
                        long count = isSelect ? writeResultSet(reader, output) : reader.RecordsAffected;
                        bool more = inProcedure || i < statements.Count - 1;
                        output.Done(inProcedure ? TokenDoneInProc : TokenDone, (ushort)(DoneCount | (more ? DoneMore : 0)), count, isSelect);
                    }
                }
            }
            if (statements.Count == 0 && !inProcedure) output.Done(TokenDone, 0, 0);
        }

        /// <summary>
        /// Only these five column types are sent. Any other declared type, such as decimal, float
        /// or varchar, goes out as nvarchar text, and bigint goes out as a 4-byte int. SQL Server
        /// sends each column's own type.
        /// </summary>
        enum ColumnType { SmallInt, Int, Bit, DateTime, NVarChar }

        private long writeResultSet(SqliteDataReader reader, TdsWriter output)
        {
            int columns = reader.FieldCount;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[columns];
                for (int i = 0; i < columns; i++)
                {
                    try { row[i] = reader.GetValue(i); }
                    // A datetime column holding '' (or other text): SQL Server stores '' as 1900-01-01.
                    catch (FormatException) { row[i] = ""; }
                }
                rows.Add(row);
            }

            var types = new ColumnType[columns];
            output.Byte(0x81);
            output.UShort(columns);
            for (int i = 0; i < columns; i++)
            {
                // A computed column's type is read from this result's values: all integers give
                // int, all datetime text gives datetime, and anything else gives nvarchar. So one
                // expression may come back typed differently, where SQL Server types it from the
                // expression.
                types[i] = columnType(reader.GetDataTypeName(i), rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList());
                output.Int(0);
                output.UShort(0x0001);
                writeTypeInfo(types[i], output);
                var name = reader.GetName(i);
                output.BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (var row in rows)
            {
                output.Byte(0xD1);
                for (int i = 0; i < columns; i++) writeValue(types[i], row[i], output);
            }
            return rows.Count;
        }

        /// <summary>
        /// From the declared column type, or for a computed column from its values.
        /// </summary>
        private static ColumnType columnType(string declared, List<object> values)
        {
            declared = (declared ?? "").ToLowerInvariant();
            if (declared.Length > 0)
            {
                if (declared.Contains("smallint")) return ColumnType.SmallInt;
                if (declared.Contains("int")) return ColumnType.Int;
                if (declared.StartsWith("bit")) return ColumnType.Bit;
                if (declared.Contains("date") || declared.Contains("time")) return ColumnType.DateTime;
            }
            else if (values.Count > 0)
            {
                if (values.All(v => v is long)) return ColumnType.Int;
                if (values.All(v => v is string && ((string)v == "" || isDateTime((string)v))) && values.Any(v => (string)v != ""))
                    return ColumnType.DateTime;
            }
            return ColumnType.NVarChar;
        }

        private static bool isDateTime(string text)
        {
            DateTime ignored;
            return DateTime.TryParseExact(text, TSqlTranslator.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored);
        }

        private static void writeTypeInfo(ColumnType type, TdsWriter output)
        {
            switch (type)
            {
                case ColumnType.SmallInt: output.Byte(0x26); output.Byte(2); break;
                case ColumnType.Int: output.Byte(0x26); output.Byte(4); break;
                case ColumnType.Bit: output.Byte(0x68); output.Byte(1); break;
                case ColumnType.DateTime: output.Byte(0x6F); output.Byte(8); break;
                default:
                    output.Byte(0xE7);
                    output.UShort(8000);
                    output.Bytes(Collation);
                    break;
            }
        }

        private static void writeValue(ColumnType type, object value, TdsWriter output)
        {
            bool isNull = value is DBNull;
            switch (type)
            {
                case ColumnType.SmallInt:
                    if (isNull) { output.Byte(0); break; }
                    output.Byte(2);
                    output.Bytes(BitConverter.GetBytes(Convert.ToInt16(value, CultureInfo.InvariantCulture)));
                    break;
                case ColumnType.Int:
                    if (isNull) { output.Byte(0); break; }
                    output.Byte(4);
                    output.Int(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    break;
                case ColumnType.Bit:
                    if (isNull) { output.Byte(0); break; }
                    output.Byte(1);
                    output.Byte((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0));
                    break;
                case ColumnType.DateTime:
                    if (isNull) { output.Byte(0); break; }
                    var date = value is DateTime ? (DateTime)value
                        : (string)value == "" ? BaseDate : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                    output.Byte(8);
                    output.Int((date.Date - BaseDate).Days);
                    output.Int((int)Math.Min(Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3), 25919999));
                    break;
                default:
                    if (isNull) { output.UShort(0xFFFF); break; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    output.UShort(text.Length);
                    output.Bytes(text);
                    break;
            }
        }
    }

    internal class TdsReader
    {
        private readonly byte[] data;

        public TdsReader(byte[] data)
        {
            this.data = data;
        }

        public int Position { get; set; }
        public int Remaining => data.Length - Position;

        public byte[] Bytes(int count)
        {
            var result = new byte[count];
            Array.Copy(data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public byte Byte() => Bytes(1)[0];
        public int UShort() => BitConverter.ToUInt16(Bytes(2), 0);
        public int Int() => BitConverter.ToInt32(Bytes(4), 0);
        public string Unicode(int characters) => Encoding.Unicode.GetString(Bytes(characters * 2));
        public string BVarChar() => Unicode(Byte());
    }

    internal class TdsWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public void Bytes(byte[] bytes) => buffer.Write(bytes, 0, bytes.Length);
        public void Byte(byte value) => buffer.WriteByte(value);
        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public void BigEndianUShort(int value) { Byte((byte)(value >> 8)); Byte((byte)value); }
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        public void BVarChar(string text)
        {
            Byte((byte)text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void UsVarChar(string text)
        {
            UShort(text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>A token whose body is prefixed by its length as a USHORT.</summary>
        public void Token(byte type, Action<TdsWriter> body)
        {
            var content = new TdsWriter();
            body(content);
            Byte(type);
            UShort((int)content.buffer.Length);
            Bytes(content.buffer.ToArray());
        }

        public void Done(byte token, ushort status, long count, bool isSelect = false)
        {
            Byte(token);
            UShort(status);
            UShort(isSelect ? 0xC1 : 0);
            Long(count);
        }

        public void Error(string message)
        {
            Token(0xAA, t =>
            {
                // Every error carries the same fixed number, state and class with SQLite's
                // message, so SqlException.Number cannot tell failures apart, unlike SQL Server,
                // which sends each error's own number.
                t.Int(50000);
                t.Byte(1);
                t.Byte(16);
                t.UsVarChar(message);
                t.BVarChar("SqlServer stand-in");
                t.BVarChar("");
                t.Int(1);
            });
        }

        /// <summary>Sends the buffer as a tabular result, split into packets of the agreed size.</summary>
        public void Send(Stream stream, int packetSize)
        {
            var data = buffer.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
