// SQL Server stand-in for this machine: a small TDS 7.4 server that SqlClient and EF6 connect to as
// to SQL Server. Every statement, rewritten by TSql.cs, runs on a real PostgreSQL database, and every
// answer comes from there. Arguments: [schema.sql] [port] [PostgreSQL connection string].
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

string schema = args.Length > 0 ? args[0] : null;
int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
string pgBaglanti = args.Length > 2 ? args[2] : "Host=127.0.0.1;Username=postgres;Password=postgres;Database=erp";

using (var pg = new NpgsqlConnection(pgBaglanti))
{
    pg.Open();
    var ddl = schema == null ? "" : Regex.Replace(File.ReadAllText(schema), "--.*", "");
    foreach (var sql in TSql.Setup.Concat(ddl.Split(';').Where(s => s.Trim() != "").Select(TSql.Translate)))
        try { new NpgsqlCommand(sql, pg).ExecuteNonQuery(); }
        catch (PostgresException e) when (e.SqlState == "42723" || e.SqlState == "42710") { }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"TDS listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, pgBaglanti).Run());
}

sealed class TdsSession(TcpClient client, string pgBaglanti)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream net = client.GetStream();
    readonly MemoryStream buf = new();
    readonly NpgsqlConnection pg = new(pgBaglanti);
    BinaryWriter w;
    NpgsqlTransaction tx;
    long lastDone = -1;

    public void Run()
    {
        w = new BinaryWriter(buf, Encoding.Unicode);
        try
        {
            using (client) using (pg)
            {
                pg.Open();
                for (var (type, m) = Read(); ; (type, m) = Read())
                {
                    if (type == 0x12) w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10) Login(m);
                    else if (type == 0x01) Exec(Encoding.Unicode.GetString(m, Headers(m), m.Length - Headers(m)), []);
                    else if (type == 0x03) Rpc(m);
                    else if (type == 0x0E) Transaction(BitConverter.ToUInt16(m, Headers(m)));
                    else if (type == 0x06) Done(0x20, 0);
                    Send();
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException) { }
    }

    (byte, byte[]) Read()
    {
        var msg = new MemoryStream();
        byte type, status;
        do
        {
            var h = new byte[8];
            net.ReadExactly(h);
            (type, status) = (h[0], h[1]);
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            net.ReadExactly(body);
            msg.Write(body);
        } while ((status & 1) == 0);
        return (type, msg.ToArray());
    }

    void Send()
    {
        if (lastDone >= 0) buf.GetBuffer()[lastDone] &= 0xFE;
        var data = buf.ToArray();
        for (int off = 0, id = 1; off < data.Length || off == 0; id++)
        {
            int n = Math.Min(4088, data.Length - off);
            var h = new byte[] { 4, (byte)(off + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 };
            net.Write(h);
            net.Write(data, off, n);
            if ((off += n) == data.Length) break;
        }
        buf.SetLength(0);
        lastDone = -1;
    }

    static int Headers(byte[] m) => BitConverter.ToInt32(m, 0);

    void Login(byte[] m)
    {
        // Only the database name is read from the login record. User name and password are never
        // checked, so any login succeeds, unlike SQL Server, which rejects unknown logins.
        var db = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), 2 * BitConverter.ToUInt16(m, 70));
        EnvChange(1, BVar(db), BVar(""));
        EnvChange(7, [5, .. Collation], [0]);
        EnvChange(4, BVar("4096"), BVar("4096"));
        var name = BVar("PostgreSQL");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        w.Write(name);
        w.Write(new byte[] { 11, 0, 0, 0 });
        Done(0, 0);
    }

    static byte[] BVar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    void EnvChange(byte type, byte[] yeni, byte[] eski)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + yeni.Length + eski.Length));
        w.Write(type);
        w.Write(yeni);
        w.Write(eski);
    }

    void Done(ushort status, long count, ushort cmd = 0)
    {
        w.Write((byte)0xFD);
        lastDone = buf.Position;
        w.Write((ushort)(status | 1));
        w.Write(cmd);
        w.Write(count);
    }

    // TM_REQUEST: begin (5), commit (7) or rollback (8) a real PostgreSQL transaction.
    void Transaction(ushort request)
    {
        byte[] id = BitConverter.GetBytes(1L);
        if (request == 5)
        {
            // The isolation level in the request is ignored and the connection's default is used,
            // unlike SQL Server, which applies the level the client asks for. The transaction id
            // sent back is always 1.
            tx = pg.BeginTransaction();
            EnvChange(8, [8, .. id], [0]);
        }
        else
        {
            if (request == 7) tx?.Commit(); else tx?.Rollback();
            tx = null;
            EnvChange((byte)(request == 7 ? 9 : 10), [0], [8, .. id]);
        }
        Done(0, 0);
    }

    // RPC sp_executesql: the statement, its declaration, then the parameters.
    void Rpc(byte[] m)
    {
        // The procedure name is skipped and every RPC is run as sp_executesql, with its second
        // parameter, the declaration, dropped. SQL Server, by contrast, runs the procedure the
        // request names.
        int p = Headers(m);
        int nameLength = BitConverter.ToUInt16(m, p);
        p += 4 + (nameLength == 0xFFFF ? 2 : 2 * nameLength);
        string sql = null;
        var parameters = new List<NpgsqlParameter>();
        for (int i = 0; p < m.Length; i++)
        {
            var name = Encoding.Unicode.GetString(m, p + 1, 2 * m[p]);
            p += 2 + 2 * m[p];
            var (value, type) = Value(m, ref p);
            if (i == 0) sql = (string)value;
            else if (i > 1) parameters.Add(new NpgsqlParameter(name.TrimStart('@'), type) { Value = value ?? DBNull.Value });
        }
        Exec(sql, parameters);
    }

    static (object, NpgsqlDbType) Value(byte[] m, ref int p)
    {
        byte type = m[p++];
        if (type is 0xE7 or 0xA7 or 0xEF or 0x63)
        {
            var encoding = type == 0xA7 ? Encoding.Latin1 : Encoding.Unicode;
            int max = type == 0x63 ? -2 : BitConverter.ToUInt16(m, p);
            p += (type == 0x63 ? 4 : 2) + 5;
            if (max == 0xFFFF)
            {
                var plp = new MemoryStream();
                if (BitConverter.ToInt64(m, p) == -1) { p += 8; return (null, NpgsqlDbType.Text); }
                for (p += 8; BitConverter.ToInt32(m, p) is var n and > 0; p += 4 + n) plp.Write(m, p + 4, n);
                p += 4;
                return (encoding.GetString(plp.ToArray()), NpgsqlDbType.Text);
            }
            int length = type == 0x63 ? BitConverter.ToInt32(m, p) : BitConverter.ToUInt16(m, p);
            p += type == 0x63 ? 4 : 2;
            if (length == 0xFFFF || length == -1) return (null, NpgsqlDbType.Text);
            p += length;
            return (encoding.GetString(m, p - length, length), NpgsqlDbType.Text);
        }
        int maxLength = type == 0x2A || type == 0x28 ? 0 : m[p++];
        byte scale = type is 0x6A or 0x6C ? m[p + 1] : type == 0x2A ? m[p++] : (byte)0;
        if (type is 0x6A or 0x6C) p += 2;
        int len = m[p++];
        p += len;
        int s = p - len;
        object v = len == 0 ? null : type switch
        {
            0x26 => len switch { 1 => (short)m[s], 2 => BitConverter.ToInt16(m, s), 4 => (object)BitConverter.ToInt32(m, s), _ => BitConverter.ToInt64(m, s) },
            0x68 => m[s] != 0,
            0x6A or 0x6C => new decimal((int)Int(m, s + 1, 4), (int)Int(m, s + 5, Math.Min(4, len - 5)), (int)Int(m, s + 9, Math.Min(4, len - 9)), m[s] == 0, scale),
            0x6D => len == 4 ? BitConverter.ToSingle(m, s) : BitConverter.ToDouble(m, s),
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, s)).AddTicks(BitConverter.ToUInt32(m, s + 4) * 100000L / 3),
            0x2A => DateTime.MinValue.AddDays(Int(m, s + len - 3, 3)).AddTicks(Int(m, s, len - 3) * (long)Math.Pow(10, 7 - scale)),
            0x28 => DateTime.MinValue.AddDays(Int(m, s, 3)),
            _ => throw new NotSupportedException($"TDS type 0x{type:X2}"),
        };
        var dbType = type switch
        {
            0x26 => maxLength switch { 1 or 2 => NpgsqlDbType.Smallint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Bigint },
            0x68 => NpgsqlDbType.Boolean,
            0x6A or 0x6C => NpgsqlDbType.Numeric,
            0x6D => NpgsqlDbType.Double,
            0x28 => NpgsqlDbType.Date,
            _ => NpgsqlDbType.Timestamp,
        };
        return (v, dbType);
    }

    static long Int(byte[] m, int s, int n)
    {
        long v = 0;
        for (int i = n - 1; i >= 0; i--) v = v << 8 | m[s + i];
        return v;
    }

    void Exec(string tsql, List<NpgsqlParameter> parameters)
    {
        try
        {
            using var cmd = new NpgsqlCommand(TSql.Translate(tsql), pg, tx);
            cmd.Parameters.AddRange(parameters.ToArray());
            using var r = cmd.ExecuteReader();
            bool rows = false;
            do
            {
                if (r.FieldCount == 0) continue;
                rows = true;
                var values = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    r.GetValues(row);
                    values.Add(row);
                }
                Results(r, values);
            } while (r.NextResult());
            if (!rows) Done(0x10, Math.Max(r.RecordsAffected, 0), 0xC3);
        }
        catch (PostgresException e)
        {
            // Every PostgreSQL error goes back with one fixed error number and severity, unlike
            // SQL Server, whose error numbers tell errors apart.
            var text = Encoding.Unicode.GetBytes(e.MessageText);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(0x02, 0);
        }
    }

    // COLMETADATA, ROW and DONE: INTN, BITN, DECIMALN, FLTN, DATETIME2N, and NVARCHAR(max) for the rest.
    void Results(NpgsqlDataReader r, List<object[]> rows)
    {
        w.Write((byte)0x81);
        w.Write((ushort)r.FieldCount);
        var tds = new byte[r.FieldCount];
        var scales = new byte[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++)
        {
            var t = r.GetFieldType(i);
            w.Write(0);
            w.Write((ushort)1);
            if (t == typeof(int) || t == typeof(long) || t == typeof(short)) w.Write(new byte[] { tds[i] = 0x26, (byte)(t == typeof(long) ? 8 : t == typeof(int) ? 4 : 2) });
            else if (t == typeof(bool)) w.Write(new byte[] { tds[i] = 0x68, 1 });
            else if (t == typeof(double) || t == typeof(float)) w.Write(new byte[] { tds[i] = 0x6D, 8 });
            else if (t == typeof(DateTime)) w.Write(new byte[] { tds[i] = 0x2A, 7 });
            else if (t == typeof(decimal))
            {
                // Decimal columns are sent with precision 38 and the largest scale among the
                // returned values, or 0 when there are no rows. SQL Server instead sends the
                // column's declared precision and scale.
                scales[i] = (byte)rows.Select(v => v[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max();
                w.Write(new byte[] { tds[i] = 0x6A, 17, 38, scales[i] });
            }
            else
            {
                w.Write(new byte[] { tds[i] = 0xE7, 0xFF, 0xFF });
                w.Write(Collation);
            }
            w.Write(BVar(r.GetName(i)));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object v = row[i];
                if (tds[i] == 0xE7)
                {
                    if (v is DBNull) { w.Write(-1L); continue; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((long)text.Length);
                    if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                    w.Write(0);
                    continue;
                }
                byte[] data = v switch
                {
                    DBNull => [],
                    int n => BitConverter.GetBytes(n),
                    long n => BitConverter.GetBytes(n),
                    short n => BitConverter.GetBytes(n),
                    bool b => [(byte)(b ? 1 : 0)],
                    DateTime d => [.. BitConverter.GetBytes(d.TimeOfDay.Ticks)[..5], .. BitConverter.GetBytes((d - DateTime.MinValue).Days)[..3]],
                    decimal d => [(byte)(d < 0 ? 0 : 1), .. decimal.GetBits(decimal.Round(Math.Abs(d) * (decimal)Math.Pow(10, scales[i]))).SelectMany(BitConverter.GetBytes).Take(12), 0, 0, 0, 0],
                    _ => BitConverter.GetBytes(Convert.ToDouble(v)),
                };
                w.Write((byte)data.Length);
                w.Write(data);
            }
        }
        Done(0x10, rows.Count, 0xC1);
    }
}
