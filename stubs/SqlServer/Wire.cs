// Stand-in for SQL Server: reading TDS request values and writing TDS response tokens.
using System.Buffers.Binary;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A parameter value from an RPC request, with the PostgreSQL type it is bound as.
/// Strings go untyped, so PostgreSQL takes the type of what they are compared with.</summary>
public record Value(object Data, NpgsqlDbType Type);

public class PayloadReader
{
    private static readonly DateTime Epoch1900 = new(1900, 1, 1);
    private readonly byte[] _p;
    private int _at;

    public PayloadReader(byte[] payload, int at)
    {
        _p = payload;
        _at = at;
    }

    public bool End => _at >= _p.Length;
    public byte Byte() => _p[_at++];
    public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_p.AsSpan(_at)); _at += 2; return v; }
    private uint UInt32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_p.AsSpan(_at)); _at += 4; return v; }
    private ulong UInt64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_p.AsSpan(_at)); _at += 8; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(_p, _at, chars * 2); _at += chars * 2; return s; }
    private byte[] Take(int n) { var b = _p.AsSpan(_at, n).ToArray(); _at += n; return b; }

    /// <summary>Reads a TYPE_INFO and the value that follows it.</summary>
    public Value Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                var length = Byte();
                if (length == 0) return new Value(null, NpgsqlDbType.Integer);
                var bytes = Take(length);
                return length switch
                {
                    1 => new Value((int)bytes[0], NpgsqlDbType.Integer),
                    2 => new Value((int)BitConverter.ToInt16(bytes), NpgsqlDbType.Integer),
                    4 => new Value(BitConverter.ToInt32(bytes), NpgsqlDbType.Integer),
                    _ => new Value(BitConverter.ToInt64(bytes), NpgsqlDbType.Bigint),
                };
            }
            case 0x68: // BITN
            {
                Byte();
                return Byte() == 0 ? new Value(null, NpgsqlDbType.Boolean) : new Value(Byte() != 0, NpgsqlDbType.Boolean);
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                var length = Byte();
                if (length == 0) return new Value(null, NpgsqlDbType.Timestamp);
                if (length == 4) return new Value(Epoch1900.AddDays(UInt16()).AddMinutes(UInt16()), NpgsqlDbType.Timestamp);
                var days = (int)UInt32();
                var ticks = UInt32();
                return new Value(Epoch1900.AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0))), NpgsqlDbType.Timestamp);
            }
            case 0x2A: // DATETIME2N
            {
                var scale = Byte();
                var length = Byte();
                if (length == 0) return new Value(null, NpgsqlDbType.Timestamp);
                var timeBytes = length - 3;
                ulong units = 0;
                for (var i = 0; i < timeBytes; i++) units |= (ulong)Byte() << (8 * i);
                var ticks = (long)units * (long)Math.Pow(10, 7 - scale);
                return new Value(DateTime.MinValue.AddDays(ReadUInt24()).AddTicks(ticks), NpgsqlDbType.Timestamp);
            }
            case 0xE7: // NVARCHAR
            {
                var max = UInt16();
                Take(5);
                var bytes = max == 0xFFFF ? Plp() : Short();
                if (bytes == null) return new Value(null, NpgsqlDbType.Unknown);
                return new Value(Encoding.Unicode.GetString(bytes), NpgsqlDbType.Unknown);
            }
            case 0xA5: // VARBINARY
            {
                var max = UInt16();
                return new Value(max == 0xFFFF ? Plp() : Short(), NpgsqlDbType.Bytea);
            }
            // Any other TDS type, such as the floating point, decimal or uniqueidentifier types,
            // throws here, whereas SQL Server accepts them as RPC parameters.
            default:
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by the stand-in");
        }
    }

    private int ReadUInt24() => Byte() | (Byte() << 8) | (Byte() << 16);

    private byte[] Short()
    {
        var length = UInt16();
        return length == 0xFFFF ? null : Take(length);
    }

    private byte[] Plp()
    {
        var total = UInt64();
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (var chunk = UInt32(); chunk != 0; chunk = UInt32()) data.Write(Take((int)chunk));
        return data.ToArray();
    }
}

/// <summary>The token stream of one response message.</summary>
public class Response
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS, the default collation.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private enum Column { Int, Bit, DateTime, Binary, Text }

    private readonly MemoryStream _s = new();
    private int _lastDone = -1;

    public byte[] ToArray() => _s.ToArray();
    public void Byte(byte b) => _s.WriteByte(b);
    public void Bytes(byte[] b) => _s.Write(b);
    public void UInt16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _s.Write(b); }
    public void UInt16BigEndian(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _s.Write(b); }
    public void Int32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _s.Write(b); }
    private void Int64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _s.Write(b); }

    private void BVarChar(string s)
    {
        Byte((byte)s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void Done(byte token, ushort status, long rowCount)
    {
        _lastDone = (int)_s.Length;
        Byte(token);
        UInt16(status);
        // CurCmd is always 0 here, whereas SQL Server fills it with the kind of statement that
        // finished.
        UInt16(0);
        Int64(rowCount);
    }

    /// <summary>The last DONE of a batch says that nothing more follows.</summary>
    public void FinishBatch()
    {
        if (_lastDone < 0)
        {
            Done(0xFD, 0, 0);
            return;
        }
        var buffer = _s.GetBuffer();
        buffer[_lastDone + 1] &= 0xFE;
    }

    /// <summary>ENVCHANGE; text values are B_VARCHAR (length in characters), others B_VARBYTE.</summary>
    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool text)
    {
        Byte(0xE3);
        UInt16((ushort)(3 + newValue.Length + oldValue.Length));
        Byte(type);
        Byte((byte)(text ? newValue.Length / 2 : newValue.Length));
        Bytes(newValue);
        Byte((byte)(text ? oldValue.Length / 2 : oldValue.Length));
        Bytes(oldValue);
    }

    public void Error(int number, string message, byte severity = 16)
    {
        var text = Encoding.Unicode.GetBytes(message);
        // The server name is fixed, the procedure name below is empty and the line number is
        // always 1, whereas SQL Server reports its own server name and the procedure and line of
        // the failing statement.
        var server = "sqlserver-stand-in";
        Byte(0xAA);
        UInt16((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length * 2 + 1 + 4));
        Int32(number);
        Byte(1);
        Byte(severity);
        UInt16((ushort)message.Length);
        Bytes(text);
        BVarChar(server);
        BVarChar("");
        Int32(1);
    }

    /// <summary>A PostgreSQL error as SQL Server reports it; a unique violation is error 2627.</summary>
    public void Error(NpgsqlException e)
    {
        if (e is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } unique)
        {
            Error(2627, $"Violation of PRIMARY KEY constraint '{unique.ConstraintName}'. Cannot insert duplicate key in object '{unique.SchemaName}.{unique.TableName}'.", 14);
            return;
        }
        // Every other PostgreSQL error becomes number 50000 at severity 16 with PostgreSQL's text,
        // whereas SQL Server raises its own error number for each kind of failure.
        Error(50000, e is PostgresException p ? p.MessageText : e.Message);
    }

    /// <summary>Writes COLMETADATA and a ROW per record; returns the number of rows. Columns
    /// take the spelling the statement gave their names.</summary>
    public long Rows(NpgsqlDataReader reader, Dictionary<string, string> names)
    {
        var columns = new Column[reader.FieldCount];
        Byte(0x81);
        UInt16((ushort)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            var type = reader.GetFieldType(i);
            columns[i] = type == typeof(bool) ? Column.Bit
                : type == typeof(short) || type == typeof(int) || type == typeof(long) ? Column.Int
                : type == typeof(DateTime) ? Column.DateTime
                : type == typeof(byte[]) ? Column.Binary
                : Column.Text;
            Int32(0);
            UInt16(0x0001);
            switch (columns[i])
            {
                // SQL Server's COUNT(*) is int, so PostgreSQL's bigint counts go back as int.
                case Column.Int: Byte(0x26); Byte(4); break;
                case Column.Bit: Byte(0x68); Byte(1); break;
                case Column.DateTime: Byte(0x2A); Byte(7); break;
                case Column.Binary: Byte(0xA5); UInt16(0xFFFF); break;
                // Any column type not matched above, such as numeric, floating point or uuid, is
                // sent as nvarchar(max) text, unlike SQL Server, which describes each column by
                // its own type.
                default: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(names.GetValueOrDefault(reader.GetName(i), reader.GetName(i)));
        }

        long rows = 0;
        while (reader.Read())
        {
            rows++;
            Byte(0xD1);
            for (var i = 0; i < columns.Length; i++)
            {
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                switch (columns[i])
                {
                    case Column.Int:
                        if (value == null) { Byte(0); break; }
                        Byte(4);
                        Int32(Convert.ToInt32(value));
                        break;
                    case Column.Bit:
                        if (value == null) { Byte(0); break; }
                        Byte(1);
                        Byte((bool)value ? (byte)1 : (byte)0);
                        break;
                    case Column.DateTime:
                        if (value == null) { Byte(0); break; }
                        var date = (DateTime)value;
                        Byte(8);
                        var units = date.TimeOfDay.Ticks;
                        for (var b = 0; b < 5; b++) Byte((byte)(units >> (8 * b)));
                        var days = (int)(date.Date - DateTime.MinValue).TotalDays;
                        for (var b = 0; b < 3; b++) Byte((byte)(days >> (8 * b)));
                        break;
                    case Column.Binary:
                        Plp((byte[])value);
                        break;
                    default:
                        Plp(value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                        break;
                }
            }
        }
        return rows;
    }

    private void Plp(byte[] data)
    {
        if (data == null)
        {
            Int64(-1);
            return;
        }
        Int64(data.Length);
        if (data.Length > 0)
        {
            Int32(data.Length);
            Bytes(data);
        }
        Int32(0);
    }
}
