// Stand-in for SQL Server: one client connection speaking TDS 7.4, with its own PostgreSQL
// connection to the database named at login. Every answer comes from PostgreSQL.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public class Session
{
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly bool Trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";
    private static long _transactions;

    private readonly NetworkStream _stream;
    private readonly string _postgres;
    private int _packetSize = 4096;
    private NpgsqlConnection _connection;
    private NpgsqlTransaction _transaction;
    private long _transactionId;
    private long _rowCount;

    public Session(TcpClient client, string postgres)
    {
        _stream = client.GetStream();
        _postgres = postgres;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage() is var (type, reset, payload) && payload != null)
            {
                if (reset) Reset();
                var response = new Response();
                try
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(response); break;
                        case 0x10: if (!Login(payload, response)) { Send(response); return; } break;
                        case 0x01: Batch(payload, response); break;
                        case 0x03: Rpc(payload, response); break;
                        case 0x0E: TransactionRequest(payload, response); break;
                        case 0x06: response.Done(Done, DoneAttention, 0); break;
                        default: throw new NotSupportedException("Unsupported TDS message type " + type);
                    }
                }
                catch (Exception e) when (e is NotSupportedException or NpgsqlException or InvalidOperationException)
                {
                    Console.Error.WriteLine("[sqlserver stand-in] " + e.Message);
                    response = new Response();
                    // Every error caught here goes out as number 50000 with the underlying
                    // message, where SQL Server would send that error's own number.
                    response.Error(50000, e.Message);
                    response.Done(Done, DoneError, 0);
                }
                Send(response);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _connection?.Dispose();
            _stream.Dispose();
        }
    }

    private (byte, bool, byte[]) ReadMessage()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        var reset = false;
        var first = true;
        while (true)
        {
            if (!ReadExactly(header)) return (0, false, null);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; first = false; }
            var body = new byte[length - 8];
            if (!ReadExactly(body)) return (0, false, null);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (type, reset, payload.ToArray());
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private void Send(Response response)
    {
        var data = response.ToArray();
        var size = _packetSize - 8;
        var packetId = (byte)1;
        var offset = 0;
        do
        {
            var chunk = Math.Min(size, data.Length - offset);
            var packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + chunk >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, chunk);
            _stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    /// <summary>
    /// The reset-connection flag only drops the open transaction here; SQL Server's reset also
    /// clears session state such as temporary tables and SET options.
    /// </summary>
    private void Reset()
    {
        _transaction?.Dispose();
        _transaction = null;
    }

    private static void PreLogin(Response r)
    {
        // VERSION 11.0.3128, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS off.
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()), (0x04, new byte[] { 0 })
        };
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            r.Byte(token);
            r.UInt16BigEndian((ushort)offset);
            r.UInt16BigEndian((ushort)data.Length);
            offset += data.Length;
        }
        r.Byte(0xFF);
        foreach (var (_, data) in options) r.Bytes(data);
    }

    /// <summary>
    /// Only the packet size and database name are read from the login. No user name or password is
    /// checked, so any login reaches the database, unlike SQL Server, which refuses a bad login
    /// with error 18456.
    /// </summary>
    private bool Login(byte[] p, Response r)
    {
        _packetSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(8)), 512, 32767);
        var database = LoginString(p, 68);
        if (database.Length == 0) database = "master";
        var pgName = database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database.ToLowerInvariant();
        try
        {
            _connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_postgres) { Database = pgName, SearchPath = "dbo,public", Pooling = false }.ConnectionString);
            _connection.Open();
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InvalidCatalogName)
        {
            r.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
            r.Done(Done, DoneError, 0);
            return false;
        }

        r.EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
        r.EnvChange(7, Response.Collation, Array.Empty<byte>(), false);
        r.EnvChange(4, Encoding.Unicode.GetBytes(_packetSize.ToString()), Encoding.Unicode.GetBytes(_packetSize.ToString()), true);
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        r.Byte(0xAD);
        r.UInt16((ushort)(1 + 4 + 1 + name.Length + 4));
        r.Byte(1);
        r.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        r.Byte((byte)(name.Length / 2));
        r.Bytes(name);
        r.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
        r.Done(Done, 0, 0);
        return true;
    }

    private static string LoginString(byte[] p, int at)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), length = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
        return Encoding.Unicode.GetString(p, offset, length * 2);
    }

    private static int SkipHeaders(byte[] p) => (int)BinaryPrimitives.ReadUInt32LittleEndian(p);

    private void Batch(byte[] p, Response r)
    {
        var headers = SkipHeaders(p);
        Execute(Encoding.Unicode.GetString(p, headers, p.Length - headers), new Dictionary<string, Value>(StringComparer.OrdinalIgnoreCase), r, Done);
        r.FinishBatch();
    }

    private void Rpc(byte[] p, Response r)
    {
        var reader = new PayloadReader(p, SkipHeaders(p));
        var nameLength = reader.UInt16();
        var procedure = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "") : reader.Unicode(nameLength);
        reader.UInt16();
        var values = new List<(string Name, Value Value)>();
        while (!reader.End)
        {
            var name = reader.Unicode(reader.Byte()).TrimStart('@');
            reader.Byte();
            values.Add((name, reader.Value()));
        }

        // Only sp_executesql runs; any other procedure name gives error 2812 here, even one SQL
        // Server would find and execute.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
        {
            r.Error(2812, $"Could not find stored procedure '{procedure}'.");
            r.Done(DoneProc, DoneError, 0);
            return;
        }
        var parameters = new Dictionary<string, Value>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
        var ok = Execute((string)values[0].Value.Data, parameters, r, DoneInProc);
        r.Byte(0x79);
        r.Int32(0);
        r.Done(DoneProc, ok ? (ushort)0 : DoneError, 0);
    }

    private void TransactionRequest(byte[] p, Response r)
    {
        var reader = new PayloadReader(p, SkipHeaders(p));
        var request = reader.UInt16();
        var descriptor = BitConverter.GetBytes(_transactionId);
        try
        {
            switch (request)
            {
                case 5:
                    _transaction = _connection.BeginTransaction();
                    _transactionId = Interlocked.Increment(ref _transactions);
                    r.EnvChange(8, BitConverter.GetBytes(_transactionId), Array.Empty<byte>(), false);
                    break;
                case 7:
                case 8:
                    if (request == 7) _transaction?.Commit(); else _transaction?.Rollback();
                    _transaction?.Dispose();
                    _transaction = null;
                    r.EnvChange(request == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), descriptor, false);
                    break;
                // Only begin (5), commit (7) and rollback (8) are handled. Other requests SQL
                // Server accepts, such as saving a transaction point, throw here and reach the
                // client as error 50000.
                default:
                    throw new NotSupportedException("Unsupported transaction manager request " + request);
            }
            r.Done(Done, 0, 0);
        }
        catch (NpgsqlException e)
        {
            r.Error(e);
            r.Done(Done, DoneError, 0);
        }
    }

    /// <summary>Runs each statement of a batch in turn, stopping at the first error.</summary>
    private bool Execute(string sql, Dictionary<string, Value> parameters, Response r, byte doneToken)
    {
        if (Trace) Console.WriteLine("[T-SQL] " + sql);
        return Run(Translator.Split(Translator.Tokenize(sql)), parameters, r, doneToken);
    }

    private bool Run(List<List<Token>> statements, Dictionary<string, Value> parameters, Response r, byte doneToken)
    {
        foreach (var tokens in statements)
        {
            if (tokens[0].Is("IF"))
            {
                var (test, then, otherwise) = Translator.If(tokens);
                if (!Query(test, parameters, r, doneToken, null, out var result)) return false;
                if (!Run(Convert.ToInt32(result) == 1 ? then : otherwise, parameters, r, doneToken)) return false;
                continue;
            }
            if ((tokens[0].Is("EXEC") || tokens[0].Is("EXECUTE")) && tokens.Count > 2 && tokens[1].Is("sp_executesql") && tokens[2].Kind == Kind.String)
            {
                if (!Execute(tokens[2].Text[1..^1].Replace("''", "'"), parameters, r, doneToken)) return false;
                continue;
            }
            if (tokens.Count > 3 && tokens[0].Is("ALTER") && tokens[1].Is("DATABASE") && tokens[3].Is("SET"))
            {
                // Database options such as READ_COMMITTED_SNAPSHOT: PostgreSQL's read committed
                // already reads the last committed row versions, so there is nothing to change.
                r.Done(doneToken, DoneMore, 0);
                continue;
            }
            if (!Query(tokens, parameters, r, doneToken, r, out _)) return false;
        }
        return true;
    }

    /// <summary>Runs one statement. With a response to write to, its rows and count go there;
    /// without, the first value of its first row comes back in scalar.</summary>
    private bool Query(List<Token> tokens, Dictionary<string, Value> parameters, Response r, byte doneToken, Response rows, out object scalar)
    {
        scalar = null;
        var statement = Translator.Translate(tokens, _rowCount);
        try
        {
            using var command = new NpgsqlCommand(statement.Sql, _connection, _transaction);
            foreach (var name in statement.Parameters)
            {
                if (!parameters.TryGetValue(name, out var value))
                {
                    r.Error(137, $"Must declare the scalar variable \"@{name}\".");
                    r.Done(doneToken, DoneError, 0);
                    return false;
                }
                command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = value.Type, Value = value.Data ?? DBNull.Value });
            }
            if (rows == null)
            {
                scalar = command.ExecuteScalar();
                return true;
            }
            using var reader = command.ExecuteReader();
            _rowCount = reader.FieldCount > 0 ? rows.Rows(reader, statement.Names) : reader.RecordsAffected;
            var counted = reader.FieldCount > 0 || (reader.RecordsAffected >= 0 && statement.Verb is "INSERT" or "UPDATE" or "DELETE");
            r.Done(doneToken, (ushort)(DoneMore | (counted ? DoneCount : 0)), counted ? _rowCount : 0);
            return true;
        }
        catch (PostgresException e)
        {
            Console.Error.WriteLine($"[sqlserver stand-in] {e.MessageText}\n  PostgreSQL: {statement.Sql}");
            r.Error(e);
            r.Done(doneToken, DoneError, 0);
            return false;
        }
    }
}
