// Stand-in for Microsoft SQL Server, for the tests and the example only. It speaks the part of
// TDS 7.4 that System.Data.SqlClient uses (pre-login without encryption, login, SQL batches and
// RPC calls) and hands the work on to PostgreSQL through Npgsql, one PostgreSQL connection for
// each client connection. "exec NAME @a = @p1" calls the PostgreSQL function NAME(a => value of
// @p1); other statements go to PostgreSQL as they are, with their @names as parameters. Port and
// PostgreSQL connection string come from settings.json; it listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"))).RootElement;
var postgres = settings.GetProperty("Postgres").GetString();
var listener = new TcpListener(IPAddress.Loopback, settings.GetProperty("Port").GetInt32());
listener.Start();
Console.WriteLine($"listening on {listener.LocalEndpoint}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, postgres).Run());
}

/// <summary>
/// One client connection: reads TDS messages and answers each with one tabular result message.
/// </summary>
class Session(TcpClient client, string postgres)
{
    const int PacketSize = 4096;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    static readonly Regex Exec = new(@"^exec\s+([\w.]+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Arg = new(@"@(\w+)\s*=\s*@(\w+)");
    static readonly Regex Named = new(@"@(\w+)");
    readonly NetworkStream _net = client.GetStream();
    NpgsqlConnection _pg;

    public void Run()
    {
        using (client)
        using (_pg = new NpgsqlConnection(postgres))
        {
            try
            {
                while (ReadMessage() is ({ } type, { } data))
                {
                    var w = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w); break;
                        case 0x01: Execute(w, Batch(Encoding.Unicode.GetString(data[SkipHeaders(data)..]), null), Done); break;
                        case 0x03: Rpc(w, data); break;
                        case 0x06: WriteDone(w, Done, 0x20, 0); break; // attention: nothing runs asynchronously
                        default: throw new NotSupportedException($"TDS message type 0x{type:X2}");
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception e) when (e is IOException or NotSupportedException)
            {
                Console.WriteLine($"connection closed: {e.Message}");
            }
        }
    }

    (byte?, byte[]) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (!ReadExactly(header)) return (null, null);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) return (null, null);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (header[0], message.ToArray());
    }

    bool ReadExactly(byte[] buffer)
    {
        try { _net.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    void Send(byte[] payload)
    {
        byte id = 1;
        for (var offset = 0; offset == 0 || offset < payload.Length; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var last = offset + length >= payload.Length;
            _net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            _net.Write(payload, offset, length);
        }
    }

    static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    /// <summary>
    /// Options VERSION, ENCRYPTION (always NOT_SUP, so the client starts no TLS), INSTOPT,
    /// THREADID and MARS, each as token, big-endian offset and length.
    /// </summary>
    static void PreLogin(BinaryWriter w)
    {
        byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options) w.Write(option);
    }

    /// <summary>
    /// The login's user and password are not checked: PostgreSQL is reached with the stand-in's own
    /// setting.
    /// </summary>
    void Login(BinaryWriter w)
    {
        _pg.Open();
        WriteEnvChange(w, 7, [(byte)Collation.Length, .. Collation, 0]);
        WriteEnvChange(w, 4, [.. BVarChar($"{PacketSize}"), .. BVarChar($"{PacketSize}")]);
        var ack = new MemoryStream();
        ack.Write([0x01, 0x74, 0x00, 0x00, 0x04, .. BVarChar("SQL Server stand-in"), 15, 0, 0, 0]);
        w.Write((byte)0xAD);
        w.Write((ushort)ack.Length);
        w.Write(ack.ToArray());
        WriteDone(w, Done, 0, 0);
    }

    static void WriteEnvChange(BinaryWriter w, byte type, byte[] values)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(values.Length + 1));
        w.Write(type);
        w.Write(values);
    }

    static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    static void WriteDone(BinaryWriter w, byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(rows);
    }

    /// <summary>
    /// sp_executesql (procedure id 10) runs its statement text with the typed parameters that
    /// follow; any other name is a direct call of that stored procedure.
    /// </summary>
    void Rpc(BinaryWriter w, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.BaseStream.Position = SkipHeaders(data);
        int nameLength = r.ReadUInt16();
        var name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : null) : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, object Value)>();
        while (r.BaseStream.Position < data.Length)
        {
            var parameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
            r.ReadByte(); // status flags
            parameters.Add((parameterName, ReadValue(r)));
        }
        if (name == "sp_executesql")
        {
            var values = parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            Execute(w, Batch((string)parameters[0].Value, values), DoneProc, values);
        }
        else
            Execute(w, [(name, parameters)], DoneProc);
    }

    /// <summary>
    /// Splits a batch into statements: a stored procedure call as name and arguments, any other
    /// statement as its text with no arguments.
    /// </summary>
    static List<(string, List<(string, object)>)> Batch(string text, Dictionary<string, object> parameters) =>
        text.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => Exec.Match(s) is { Success: true } m
            ? (m.Groups[1].Value, Arg.Matches(m.Groups[2].Value).Select(a => (a.Groups[1].Value, parameters[a.Groups[2].Value])).ToList())
            : (s, (List<(string, object)>)null)).ToList();

    /// <summary>
    /// Runs the statements in order and stops at the first error. A function that returns rows
    /// gives a result set, one that returns an integer gives the return status. Any other statement
    /// gets the values of the @names it holds.
    /// </summary>
    void Execute(BinaryWriter w, List<(string Sql, List<(string Name, object Value)> Args)> statements, byte doneToken, Dictionary<string, object> values = null)
    {
        int? returnStatus = null;
        try
        {
            foreach (var (sql, args) in statements)
            {
                using var command = new NpgsqlCommand(sql, _pg);
                var kind = "rows";
                if (args != null)
                {
                    command.CommandText = $"SELECT * FROM {sql}({string.Join(", ", args.Select((a, i) => $"{a.Name} => ${i + 1}"))})";
                    foreach (var a in args) command.Parameters.Add(new NpgsqlParameter { Value = a.Value });
                    kind = FunctionKind(sql);
                }
                else if (values != null)
                    foreach (var named in Named.Matches(sql).Select(m => m.Groups[1].Value).Distinct().Where(values.ContainsKey))
                        command.Parameters.Add(new NpgsqlParameter(named, values[named]));
                using var reader = command.ExecuteReader();
                if (kind == "integer" && reader.Read()) returnStatus = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                else if (kind != "void" && reader.FieldCount > 0) WriteResult(w, reader, doneToken == DoneProc ? DoneInProc : Done);
            }
        }
        catch (PostgresException e)
        {
            WriteError(w, e.SqlState == "P0001" ? 50000 : 0, e.MessageText);
            WriteDone(w, doneToken, 0x02, 0);
            return;
        }
        if (returnStatus is { } status)
        {
            w.Write((byte)0x79);
            w.Write(status);
        }
        WriteDone(w, doneToken, 0, 0);
    }

    /// <summary>
    /// "void", "integer" for a function that returns one integer, else "rows".
    /// </summary>
    string FunctionKind(string name)
    {
        using var command = new NpgsqlCommand("SELECT CASE WHEN proretset THEN 'rows' ELSE prorettype::regtype::text END FROM pg_proc WHERE proname = lower($1) LIMIT 1", _pg);
        command.Parameters.Add(new NpgsqlParameter { Value = name });
        return command.ExecuteScalar() as string ?? "rows";
    }

    static void WriteError(BinaryWriter w, int number, string message)
    {
        var body = new BinaryWriter(new MemoryStream());
        body.Write(number);
        body.Write((byte)1); // state
        body.Write((byte)16); // class: an error the client throws
        body.Write((ushort)message.Length);
        body.Write(Encoding.Unicode.GetBytes(message));
        body.Write(BVarChar("stand-in"));
        body.Write((byte)0); // procedure name
        body.Write(0); // line
        var bytes = ((MemoryStream)body.BaseStream).ToArray();
        w.Write((byte)0xAA);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    /// <summary>
    /// COLMETADATA, one ROW a row and DONE. Integers, bit, float, money, decimal, uniqueidentifier
    /// and datetime keep their type; everything else goes as nvarchar(max).
    /// </summary>
    static void WriteResult(BinaryWriter w, NpgsqlDataReader reader, byte doneToken)
    {
        var types = new byte[reader.FieldCount];
        var scales = new byte[reader.FieldCount];
        var schema = reader.GetColumnSchema();
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0); // user type
            w.Write((ushort)0x0001); // nullable
            var (type, size) = TdsType(reader.GetFieldType(i), reader.GetDataTypeName(i));
            types[i] = type;
            if (type == 0x6A)
                w.Write(new[] { type, size, (byte)38, scales[i] = (byte)(schema[i].NumericScale ?? 10) });
            else if (type == 0xE7)
                w.Write([type, 0xFF, 0xFF, .. Collation]);
            else
                w.Write(new[] { type, size });
            w.Write(BVarChar(reader.GetName(i)));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < reader.FieldCount; i++)
                WriteValue(w, types[i], scales[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
        }
        WriteDone(w, doneToken, 0x11, rows); // more results may follow; the row count is valid
    }

    static (byte Type, byte Size) TdsType(Type type, string postgresType) => Type.GetTypeCode(type) switch
    {
        TypeCode.Int16 => (0x26, 2),
        TypeCode.Int32 => (0x26, 4),
        TypeCode.Int64 => (0x26, 8),
        TypeCode.Boolean => (0x68, 1),
        TypeCode.Single => (0x6D, 4),
        TypeCode.Double => (0x6D, 8),
        TypeCode.Decimal => postgresType == "money" ? ((byte)0x6E, (byte)8) : ((byte)0x6A, (byte)17),
        TypeCode.DateTime => (0x6F, 8),
        _ => type == typeof(Guid) ? ((byte)0x24, (byte)16) : ((byte)0xE7, (byte)0)
    };

    static void WriteValue(BinaryWriter w, byte type, byte scale, object value)
    {
        if (type == 0xE7)
        {
            if (value == null)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            w.Write((long)text.Length);
            if (text.Length > 0)
            {
                w.Write(text.Length);
                w.Write(text);
            }
            w.Write(0); // PLP terminator
            return;
        }
        byte[] bytes = value switch
        {
            null => [],
            bool b => [(byte)(b ? 1 : 0)],
            short s => BitConverter.GetBytes(s),
            int n => BitConverter.GetBytes(n),
            long l => BitConverter.GetBytes(l),
            float f => BitConverter.GetBytes(f),
            double d => BitConverter.GetBytes(d),
            Guid g => g.ToByteArray(),
            DateTime t => [.. BitConverter.GetBytes((t.Date - SqlEpoch).Days), .. BitConverter.GetBytes((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond))],
            decimal m when type == 0x6E => [.. BitConverter.GetBytes((int)((long)(m * 10000) >> 32)), .. BitConverter.GetBytes((int)(long)(m * 10000))],
            decimal m => [(byte)(m < 0 ? 0 : 1), .. Pad(BigInteger.Abs(new BigInteger(decimal.Round(m, scale) * Pow10(scale))).ToByteArray(true, false))],
            _ => throw new NotSupportedException(value.GetType().Name)
        };
        w.Write((byte)bytes.Length);
        w.Write(bytes);
    }

    static readonly DateTime SqlEpoch = new(1900, 1, 1);

    static decimal Pow10(int n) => n == 0 ? 1m : 10m * Pow10(n - 1);

    static byte[] Pad(byte[] b) => [.. b, .. new byte[16 - b.Length]];

    /// <summary>
    /// A parameter's TYPE_INFO and value: the nullable types that SqlClient sends for int, bigint,
    /// bit, float, money, decimal, uniqueidentifier, datetime and nvarchar.
    /// </summary>
    static object ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
            {
                r.ReadByte(); // maximum length
                var b = r.ReadBytes(r.ReadByte());
                return b.Length == 0 ? DBNull.Value : (type, b.Length) switch
                {
                    (0x26, 1) => b[0],
                    (0x26, 2) => BitConverter.ToInt16(b),
                    (0x26, 4) => BitConverter.ToInt32(b),
                    (0x26, _) => BitConverter.ToInt64(b),
                    (0x68, _) => b[0] != 0,
                    (0x6D, 4) => BitConverter.ToSingle(b),
                    (0x6D, _) => BitConverter.ToDouble(b),
                    (0x6E, _) => ((long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m,
                    (0x6F, _) => SqlEpoch.AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (double)TimeSpan.TicksPerSecond / 300)),
                    _ => new Guid(b)
                };
            }
            case 0x6A or 0x6C:
            {
                r.ReadBytes(2); // length and precision
                var scale = r.ReadByte();
                int length = r.ReadByte();
                if (length == 0) return DBNull.Value;
                var negative = r.ReadByte() == 0;
                var m = Pad(r.ReadBytes(length - 1));
                return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
            }
            case 0xE7 or 0xEF:
            {
                int maximum = r.ReadUInt16();
                r.ReadBytes(Collation.Length);
                if (maximum != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk));
                return Encoding.Unicode.GetString(text.ToArray());
            }
            default:
                throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
    }
}
