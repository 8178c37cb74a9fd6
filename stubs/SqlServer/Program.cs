// Stand-in for SQL Server: plays it on a loopback port for the project's code, speaking the part of
// TDS (the protocol of SqlClient) that its callers use, and hands every statement on to PostgreSQL
// (Session.cs). At start it empties its PostgreSQL database and loads the schema file.
// Settings, as arguments: the port, the schema file, the PostgreSQL connection string.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

int port = int.Parse(args[0]);
using (var pg = new NpgsqlConnection(args[2]))
{
    pg.Open();
    new NpgsqlCommand("DROP SCHEMA IF EXISTS public CASCADE; DROP SCHEMA IF EXISTS dbo CASCADE; CREATE SCHEMA public; CREATE SCHEMA dbo", pg).ExecuteNonQuery();
    new Session(pg).RunBatch(new Tds(), File.ReadAllText(args[1]), new());
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, schema {args[1]} loaded");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client, args[2])).Start();
}

static void Serve(TcpClient client, string pgConnection)
{
    using var stream = client.GetStream();
    using var pg = new NpgsqlConnection(pgConnection);
    pg.Open();
    var session = new Session(pg);
    for (byte[] data; (data = Tds.Read(stream, out byte type)) != null;)
    {
        var tds = new Tds();
        try
        {
            switch (type)
            {
                case 0x12: tds.PreLogin(); break;
                // The login packet is never read, so any user name and password is accepted,
                // whereas SQL Server checks the credentials.
                case 0x10: tds.LoginAck(); break;
                case 0x01: // SQL batch
                    session.RunBatch(tds, Tds.Chars(data, Tds.Headers(data), (data.Length - Tds.Headers(data)) / 2), new());
                    break;
                case 0x03: // RPC: sp_executesql
                    // Every RPC is read as a call to sp_executesql, whatever procedure it names,
                    // whereas SQL Server runs the named procedure.
                    var values = Tds.Rpc(data);
                    session.RunBatch(tds, values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase));
                    break;
                case 0x0E: // transaction manager: begin 5, commit 7, rollback 8
                    int request = BitConverter.ToUInt16(data, Tds.Headers(data));
                    session.Execute(null, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", new(), new());
                    tds.Transaction((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                    break;
                // Other packet types, such as an attention signal, are skipped with no reply,
                // whereas SQL Server answers an attention with a DONE that acknowledges it.
                default: continue;
            }
            if (type != 0x12)
                tds.Done(0, 0, 0);
        }
        catch (Exception e)
        {
            tds.Error(e is PostgresException postgres ? postgres.MessageText : e.Message);
            tds.Done(Tds.Failed, 0, 0);
        }
        tds.Send(stream);
    }
}

class Tds
{
    public const int More = 0x01, Failed = 0x02, Count = 0x10, Select = 0xC1;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream body = new();
    readonly BinaryWriter w;
    long transaction;

    public Tds() => w = new BinaryWriter(body, Encoding.Unicode);

    // A whole message from its packets; null when the client has gone.
    public static byte[] Read(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(stream, header))
                return null;
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(stream, data))
                return null;
            message.Write(data);
            if ((header[1] & 0x01) != 0)
                return message.ToArray();
        }
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Send(Stream stream)
    {
        var data = body.ToArray();
        for (int at = 0, id = 1; at == 0 || at < data.Length; id++)
        {
            int n = Math.Min(4088, data.Length - at);
            stream.Write([0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0]);
            stream.Write(data, at, n);
            at += Math.Max(n, 1);
        }
    }

    public static int Headers(byte[] data) => BitConverter.ToInt32(data, 0);

    public static string Chars(byte[] data, int at, int count) => Encoding.Unicode.GetString(data, at, count * 2);

    // sp_executesql's parameters: the statement and the declarations (names empty), then the named values.
    public static List<KeyValuePair<string, string>> Rpc(byte[] d)
    {
        int i = Headers(d);
        int name = BitConverter.ToUInt16(d, i);
        i += 2 + (name == 0xFFFF ? 2 : name * 2) + 2;
        var values = new List<KeyValuePair<string, string>>();
        while (i < d.Length)
        {
            string parameter = Chars(d, i + 1, d[i]);
            i += 1 + d[i] * 2 + 1;
            values.Add(new(parameter, Value(d, ref i)));
        }
        return values;
    }

    static string Value(byte[] d, ref int i)
    {
        byte type = d[i++];
        if (type == 0xE7) // nvarchar, PLP when its size is max
        {
            int size = BitConverter.ToUInt16(d, i);
            i += 7;
            var text = new MemoryStream();
            if (size != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(d, i);
                i += 2;
                if (length == 0xFFFF)
                    return null;
                text.Write(d, i, length);
                i += length;
            }
            else
            {
                ulong total = BitConverter.ToUInt64(d, i);
                i += 8;
                if (total == ulong.MaxValue)
                    return null;
                for (int chunk; (chunk = BitConverter.ToInt32(d, i)) != 0; i += chunk)
                    text.Write(d, i += 4, chunk);
                i += 4;
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }
        if (type != 0x26 && type != 0x6F)
            throw new NotSupportedException($"parameter type 0x{type:X2}");
        int n = d[i + 1];
        i += 2 + n;
        if (n == 0)
            return null;
        if (type == 0x6F) // datetime: days since 1900, 1/300 s
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, i - 8)).AddTicks(BitConverter.ToUInt32(d, i - 4) * 100000L / 3).ToString("yyyy-MM-dd HH:mm:ss.fff");
        return (n == 1 ? d[i - 1] : n == 2 ? BitConverter.ToInt16(d, i - 2) : n == 4 ? BitConverter.ToInt32(d, i - 4) : BitConverter.ToInt64(d, i - 8)).ToString();
    }

    /// <summary>
    /// The reply says encryption is not supported, whereas SQL Server can negotiate TLS.
    /// </summary>
    public void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), terminator; then their values
        w.Write([0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 16, 0, 0, 0, 0, 0, 0x02]);
    }

    public void LoginAck()
    {
        var program = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
        w.Write([0x01, 0x74, 0x00, 0x00, 0x04, (byte)program.Length]);
        w.Write(program.ToCharArray());
        w.Write([16, 0, 0, 0]);
        w.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
    }

    public void Transaction(byte change)
    {
        w.Write([0xE3, 11, 0, change]);
        if (change == 8)
            w.Write([8, .. BitConverter.GetBytes(++transaction), 0]);
        else
            w.Write([0, 8, .. BitConverter.GetBytes(transaction)]);
    }

    public void ColumnMetadata(List<string> names)
    {
        w.Write((byte)0x81);
        w.Write((ushort)names.Count);
        foreach (var name in names)
        {
            // Every column is described as nullable nvarchar(max) and every value is sent as text,
            // whatever its type in PostgreSQL, whereas SQL Server reports each column's own type.
            w.Write([0, 0, 0, 0, 0x01, 0x00, 0xE7, 0xFF, 0xFF, .. Collation, (byte)name.Length]); // nullable nvarchar(max)
            w.Write(name.ToCharArray());
        }
    }

    public void Row(List<string> values)
    {
        w.Write((byte)0xD1);
        foreach (var value in values)
        {
            if (value == null)
            {
                w.Write(ulong.MaxValue);
                continue;
            }
            w.Write((ulong)value.Length * 2);
            if (value.Length > 0)
            {
                w.Write(value.Length * 2);
                w.Write(value.ToCharArray());
            }
            w.Write(0);
        }
    }

    public void Done(int status, int command, long rows)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(rows);
    }

    public void Error(string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        // Every error gets number 50000, state 1 and class 16, whereas SQL Server gives each error
        // its own number.
        w.Write(50000);
        w.Write([1, 16]);
        w.Write((ushort)message.Length);
        w.Write(message.ToCharArray());
        w.Write([0, 0, 0, 0, 0, 0]);
    }
}
