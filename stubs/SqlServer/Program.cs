// Stands in for SQL Server: a TDS listener on 127.0.0.1 that runs each statement on SQLite.
// Usage: SqlServer <port> <database file> [SQL files to run at start]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

// Stands in for SQL Server by reading TDS messages on loopback and answering prelogin, login, SQL
// batches, sp_executesql calls and transaction requests from one shared SQLite connection. That
// connection is locked for each statement and held from a begin until the matching commit or
// rollback.
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
var db = new SqliteConnection("Data Source=" + args[1]);
db.Open();
foreach (var file in args.Skip(2))
{
    Run(File.ReadAllText(file), new(), 0xFD);
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

/// <summary>Answers one client's messages until it closes the connection.</summary>
void Serve(NetworkStream s)
{
    using (s)
    {
        for (var m = Read(s); m != null; m = Read(s))
        {
            var (type, d) = m.Value;
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            if (type == 0x12)
            {
                // PRELOGIN: VERSION and ENCRYPTION = not supported.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: LOGINACK (TDS 7.4), the collation ENVCHANGE, DONE.
                w.Write((byte)0xAD);
                w.Write((short)18);
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                // Any login is acknowledged without checking its credentials, whereas SQL Server
                // verifies them.
                Name(w, "stub");
                w.Write(new byte[] { 15, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                w.Write(collation);
                w.Write((byte)0);
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 1)
            {
                int skip = BitConverter.ToInt32(d, 0);
                w.Write(Run(Encoding.Unicode.GetString(d, skip, d.Length - skip), new(), 0xFD));
            }
            else if (type == 3)
            {
                w.Write(Rpc(d));
            }
            else if (type == 14)
            {
                // Transaction manager: begin (5) holds the database until commit or rollback.
                int request = d[BitConverter.ToInt32(d, 0)];
                if (request == 5)
                {
                    Monitor.Enter(db);
                }
                w.Write(new byte[] { 0xE3, 11, 0, (byte)(request + 3) });
                w.Write(new byte[] { 0, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, request == 5 ? 1 : 0, 10);
                w.Write(Run(new[] { "begin", "", "commit", "rollback" }[request - 5], new(), 0xFD));
                if (request != 5)
                {
                    Monitor.Exit(db);
                }
            }
            var head = new byte[] { 4, 1, (byte)((o.Length + 8) >> 8), (byte)(o.Length + 8), 0, 0, 1, 0 };
            s.Write(head.Concat(o.ToArray()).ToArray());
        }
    }
}

/// <summary>Reads one message, joining its packets; null once the client has gone.</summary>
(byte Type, byte[] Data)? Read(NetworkStream s)
{
    var data = new MemoryStream();
    var head = new byte[8];
    do
    {
        if (s.ReadAtLeast(head, 8, false) < 8)
        {
            return null;
        }
        var body = new byte[(head[2] << 8 | head[3]) - 8];
        s.ReadExactly(body);
        data.Write(body);
    }
    while ((head[1] & 1) == 0);
    return (head[0], data.ToArray());
}

/// <summary>Runs sp_executesql: the statement, the declarations, then the named values.</summary>
byte[] Rpc(byte[] d)
{
    int p = BitConverter.ToInt32(d, 0) + 6;
    var values = new List<(string Name, object Value)>();
    while (p < d.Length)
    {
        var name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
        p += d[p] * 2 + 2;
        object value;
        if (d[p] == 0xE7)
        {
            int length = BitConverter.ToUInt16(d, p + 8);
            p += 10;
            value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(d, p, length);
            p += length % 0xFFFF;
        }
        else
        {
            int length = d[p + 2];
            p += 3;
            value = length switch
            {
                0 => DBNull.Value,
                1 => d[p],
                2 => BitConverter.ToInt16(d, p),
                4 => BitConverter.ToInt32(d, p),
                _ => BitConverter.ToInt64(d, p),
            };
            p += length;
        }
        values.Add((name, value));
    }
    return Run((string)values[0].Value, values.Skip(2).ToList(), 0xFE);
}

/// <summary>Runs SQL on SQLite and gives its rows, or its error, as TDS tokens.</summary>
byte[] Run(string sql, List<(string Name, object Value)> values, byte done)
{
    var o = new MemoryStream();
    var w = new BinaryWriter(o);
    lock (db)
    {
        try
        {
            using var cmd = db.CreateCommand();
            // This locking hint is removed rather than honoured, so serialisation here comes only
            // from the lock on db.
            cmd.CommandText = sql.Replace(" with (updlock, holdlock)", "");
            foreach (var (name, value) in values)
            {
                cmd.Parameters.AddWithValue(name, value);
            }
            using var r = cmd.ExecuteReader();
            int columns = r.FieldCount, rows = 0;
            if (columns > 0)
            {
                w.Write((byte)0x81);
                w.Write((short)columns);
                for (int i = 0; i < columns; i++)
                {
                    // Every column is described as nvarchar and every value is sent as text,
                    // whereas SQL Server sends each column in its own type.
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
                    w.Write(collation);
                    Name(w, r.GetName(i));
                }
            }
            for (; columns > 0 && r.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns; i++)
                {
                    var text = Encoding.Unicode.GetBytes(r.IsDBNull(i) ? "" : r.GetString(i));
                    w.Write((ushort)(r.IsDBNull(i) ? 0xFFFF : text.Length));
                    w.Write(text);
                }
            }
            r.Close();
            Done(w, done, 0x10, columns > 0 ? rows : r.RecordsAffected);
        }
        catch (SqliteException e)
        {
            o.SetLength(0);
            var text = Encoding.Unicode.GetBytes(e.Message);
            w.Write((byte)0xAA);
            w.Write((short)(text.Length + 14));
            // Each SQLite error is reported as error number 50000 rather than as one of SQL
            // Server's own error numbers.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((short)e.Message.Length);
            w.Write(text);
            w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            Done(w, done, 2, 0);
        }
    }
    return o.ToArray();
}

/// <summary>Writes a one-byte-length UTF-16 name.</summary>
void Name(BinaryWriter w, string name)
{
    w.Write((byte)name.Length);
    w.Write(Encoding.Unicode.GetBytes(name));
}

/// <summary>Writes a DONE or DONEPROC token.</summary>
void Done(BinaryWriter w, byte token, short status, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write((short)0);
    w.Write(count);
}
