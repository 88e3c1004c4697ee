// Stand-in for the SQL Azure server: a TDS listener on 127.0.0.1:1433 that speaks just enough for a
// login and a plain SQL batch. Catalog X is the SQLite file X.db in SQLAZURE_DATA; logins are
// checked against SQLAZURE_USER and SQLAZURE_PASSWORD. Run as "SqlAzure bcp ..." it stands in for
// the bcp utility (see stubs/bcp) on the same files.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlAzure;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "bcp")
        {
            return Bcp(args[1..]);
        }
        Start();
        Console.WriteLine("Listening on 127.0.0.1:1433");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Checks the login (user@server or user) and password, then opens the catalog's existing file.
    /// </summary>
    private static SqliteConnection Open(string catalog, string login, string password)
    {
        if (login.Split('@')[0] != Environment.GetEnvironmentVariable("SQLAZURE_USER") || password != Environment.GetEnvironmentVariable("SQLAZURE_PASSWORD"))
        {
            throw new Exception("Login failed for user '" + login + "'.");
        }
        var conn = new SqliteConnection("Data Source=" + Path.Combine(Environment.GetEnvironmentVariable("SQLAZURE_DATA") ?? ".", catalog + ".db") + ";Mode=ReadWrite");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "create temp view if not exists sysobjects as select name, 'U' as xtype from sqlite_master where type = 'table' and name not like 'sqlite_%'";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Listens in the background, serving each client on its own thread.
    /// </summary>
    public static void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private static void Serve(TcpClient client)
    {
        SqliteConnection conn = null;
        try
        {
            var stream = client.GetStream();
            while (true)
            {
                var (type, data) = Receive(stream);
                var w = new BinaryWriter(new MemoryStream());
                try
                {
                    if (type == 0x12)
                    {
                        // Pre-login: VERSION, then ENCRYPTION 2 (not supported).
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        conn = Login(data);
                        // LOGINACK: interface 1, TDS 7.4, program name, program version.
                        w.Write(new byte[] { 0xAD, 26, 0, 1, 0x74, 0, 0, 4, 8 });
                        w.Write(Encoding.Unicode.GetBytes("SqlAzure"));
                        w.Write(1);
                        Done(w, 0, 0);
                    }
                    else
                    {
                        // A SQL batch: the text follows ALL_HEADERS, whose first four bytes give its length.
                        var skip = BitConverter.ToInt32(data);
                        Execute(conn, Encoding.Unicode.GetString(data, skip, data.Length - skip), w);
                    }
                }
                catch (Exception e)
                {
                    var text = Encoding.Unicode.GetBytes(e.Message);
                    w.BaseStream.SetLength(0);
                    w.Write((byte)0xAA);
                    w.Write((ushort)(text.Length + 14));
                    w.Write(type == 0x10 ? 18456 : 50000);
                    // State 1, class 16, the message, no server or procedure name, line 1.
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)(text.Length / 2));
                    w.Write(text);
                    w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                    Done(w, 2, 0);
                }
                Send(stream, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (Exception)
        {
            // The client has gone.
        }
        conn?.Dispose();
        client.Dispose();
    }

    private static SqliteConnection Login(byte[] data)
    {
        // LOGIN7 gives each field as an offset and a length in characters.
        string Field(int at, Func<byte, byte> decode)
        {
            return Encoding.Unicode.GetString(data.Skip(BitConverter.ToUInt16(data, at)).Take(BitConverter.ToUInt16(data, at + 2) * 2).Select(decode).ToArray());
        }
        // The password's bytes come with their nibbles swapped and XORed with 0xA5.
        var password = Field(44, b => (byte)((b ^ 0xA5) >> 4 | (b ^ 0xA5) << 4));
        return Open(Field(68, b => b), Field(40, b => b), password);
    }

    private static void Execute(SqliteConnection conn, string sql, BinaryWriter w)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();
        long rows = 0;
        if (rd.FieldCount > 0)
        {
            // COLMETADATA: every column a nullable NVARCHAR(4000) with a fixed collation.
            w.Write((byte)0x81);
            w.Write((ushort)rd.FieldCount);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)rd.GetName(i).Length });
                w.Write(Encoding.Unicode.GetBytes(rd.GetName(i)));
            }
            for (; rd.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    var value = rd.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture));
                    w.Write((ushort)(value?.Length ?? 0xFFFF));
                    w.Write(value ?? new byte[0]);
                }
            }
        }
        Done(w, 0x10, rd.FieldCount > 0 ? rows : Math.Max(rd.RecordsAffected, 0));
    }

    private static void Done(BinaryWriter w, ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    /// <summary>
    /// Reads one message: packets up to the one whose status has bit 0 (end of message) set.
    /// </summary>
    private static (byte, byte[]) Receive(NetworkStream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    private static void Send(NetworkStream stream, byte[] data)
    {
        for (int at = 0; at < data.Length; at += 4088)
        {
            var size = Math.Min(4088, data.Length - at);
            stream.Write(new byte[] { 4, (byte)(at + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
            stream.Write(data, at, size);
        }
    }

    /// <summary>
    /// CATALOG.dbo.TABLE out|in FILE -U USER@SERVER -S HOST -P PASSWORD ...: out writes the table's
    /// rows to FILE, a line a row with tab-separated values and \N for null; in inserts them back.
    /// </summary>
    private static int Bcp(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: bcp CATALOG.dbo.TABLE out|in FILE -U USER@SERVER -S HOST -P PASSWORD [-n] [-q] [-E]");
            return 0;
        }
        var name = args[0].Split('.')[^1];
        var table = "\"" + name.Replace("\"", "\"\"") + "\"";
        var rows = 0;
        try
        {
            using var conn = Open(args[0].Split('.')[0], args[Array.IndexOf(args, "-U") + 1], args[Array.IndexOf(args, "-P") + 1]);
            using var tx = conn.BeginTransaction();
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            if (args[1] == "out")
            {
                cmd.CommandText = "select * from " + table;
                using var rd = cmd.ExecuteReader();
                using var file = new StreamWriter(args[2]);
                for (; rd.Read(); rows++)
                {
                    file.WriteLine(string.Join('\t', Enumerable.Range(0, rd.FieldCount).Select(i => rd.IsDBNull(i) ? "\\N" : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture))));
                }
            }
            else
            {
                foreach (var line in File.ReadAllLines(args[2]))
                {
                    var values = line.Split('\t');
                    cmd.CommandText = "insert into " + table + " values (" + string.Join(", ", values.Select((v, i) => "$p" + i)) + ")";
                    cmd.Parameters.Clear();
                    for (int i = 0; i < values.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("$p" + i, values[i] == "\\N" ? DBNull.Value : values[i]);
                    }
                    rows += cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }
        catch (SqliteException e) when (e.SqliteExtendedErrorCode == 1555 || e.SqliteExtendedErrorCode == 2067)
        {
            // SQLITE_CONSTRAINT_PRIMARYKEY or SQLITE_CONSTRAINT_UNIQUE.
            Console.WriteLine("Cannot insert duplicate key in object 'dbo." + name + "'.");
            return 1;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
        Console.WriteLine(rows + " rows copied.");
        return 0;
    }
}
