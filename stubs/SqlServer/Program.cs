// Stand-in for SQL Server, which can't be had here; not SQL Server itself. It listens on 127.0.0.1:1433, speaks
// the part of TDS that System.Data.SqlClient sends to the poll web service (pre-login without encryption, login,
// RPC calls of stored procedures) and hands each call on to the same-named stored procedure in MariaDB, as the
// user, with the password and in the database that the login names. It sends back MariaDB's result rows, output
// parameters and errors, and computes nothing itself.
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Accepts loopback connections without end and runs each on its own task. A Session answers only
// pre-login, login and RPC messages and passes over any other message type, such as a SQL batch,
// which SQL Server would run.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => new Session(client.GetStream()).Run());
}

sealed class Session(NetworkStream net)
{
    static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly MemoryStream answer = new();
    MySqlConnection? db;
    int packetSize = 4096;

    public void Run()
    {
        using (net)
        using (answer)
            try
            {
                while (Read() is (byte type, byte[] message))
                {
                    if (type == 0x12) PreLogin();
                    else if (type == 0x10) Login(message);
                    else if (type == 0x03) Rpc(message);
                    else continue;
                    Send();
                }
            }
            finally { db?.Dispose(); }
    }

    // One message: the bodies of packets up to the one whose status has end of message.
    (byte, byte[])? Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            var body = Fill(header) ? new byte[(header[2] << 8 | header[3]) - 8] : null;
            if (body == null || !Fill(body)) return null;
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    bool Fill(byte[] buffer)
    {
        try { net.ReadExactly(buffer); return true; }
        catch (IOException) { return false; }
    }

    // VERSION, and ENCRYPTION 0x02: not supported.
    void PreLogin() => Byte(0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02);

    void Login(byte[] d)
    {
        string Field(int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(d, at), length = BitConverter.ToUInt16(d, at + 2) * 2;
            var bytes = d[offset..(offset + length)];
            if (password)
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(b << 4 | b >> 4);
                }
            return Encoding.Unicode.GetString(bytes);
        }
        packetSize = BitConverter.ToInt32(d, 8);
        try
        {
            db = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = "127.0.0.1", UserID = Field(40), Password = Field(44, true), Database = Field(68)
            }.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            // Reports MariaDB's own message under number 18456, so the text is not SQL Server's
            // login failure message.
            Error(18456, e.Message, "");
            Done(0xFD, 0x02);
            return;
        }
        const string program = "SQL Server stand-in";
        Byte(0xE3); Short(8); Byte(7, 5); Byte(Collation); Byte(0);
        Byte(0xAD); Short(10 + program.Length * 2); Byte(1, 0x74, 0, 0, 0x04); Name(program); Byte(1, 0, 0, 0);
        Done(0xFD, 0);
    }

    void Rpc(byte[] d)
    {
        int at = BitConverter.ToInt32(d, 0);
        string Chars(int count) => Encoding.Unicode.GetString(d, (at += count * 2) - count * 2, count * 2);
        var procedure = Chars(BitConverter.ToUInt16(d, (at += 2) - 2));
        at += 2;
        using var command = new MySqlCommand(procedure, db) { CommandType = CommandType.StoredProcedure };
        var outputs = new List<(int Ordinal, string Name, byte[] Type, MySqlParameter Parameter)>();
        while (at < d.Length)
        {
            var name = Chars(d[at++]);
            bool output = (d[at++] & 1) != 0;
            // Only int and varchar parameters are read. Any other type throws and ends the
            // session, where SQL Server accepts every parameter type.
            var type = d[at..(at += d[at] switch { 0x26 => 2, 0xA7 => 8, _ => throw new NotSupportedException() })];
            object value = DBNull.Value;
            if (type[0] == 0x26)
            {
                int length = d[at++];
                if (length > 0) value = BitConverter.ToInt32(d, at);
                at += length;
            }
            else
            {
                int length = BitConverter.ToUInt16(d, (at += 2) - 2);
                if (length != 0xFFFF) value = Cp1252.GetString(d, (at += length) - length, length);
            }
            var parameter = command.Parameters.AddWithValue(name.TrimStart('@'), value);
            if (output) outputs.Add((command.Parameters.Count - 1, name, type, parameter));
        }
        try
        {
            using (var reader = command.ExecuteReader())
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var types = new byte[reader.FieldCount][];
                    Byte(0x81); Short(types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        var t = reader.GetFieldType(i);
                        types[i] = t == typeof(int) ? [0x26, 4] : t == typeof(long) ? [0x26, 8]
                            : t == typeof(DateTime) ? [0x6F, 8] : [0xE7, 0x40, 0x1F, .. Collation];
                        Int(0); Short(0x0001); Byte(types[i]); Name(reader.GetName(i));
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        Byte(0xD1);
                        for (int i = 0; i < types.Length; i++) Value(types[i], reader.GetValue(i));
                    }
                    Done(0xFF, 0x11, rows);
                } while (reader.NextResult());
            // The return status is always 0, where SQL Server sends the value the procedure
            // returns.
            Byte(0x79); Int(0);
            foreach (var (ordinal, name, type, parameter) in outputs)
            {
                Byte(0xAC); Short(ordinal); Name(name); Byte(0x01); Int(0); Short(0); Byte(type);
                Value(type, parameter.Value);
            }
            Done(0xFE, 0);
        }
        catch (MySqlException e)
        {
            answer.SetLength(0);
            // Error numbers are MariaDB's, not SQL Server's.
            Error(e.Number, e.Message, procedure);
            Done(0xFE, 0x02);
        }
    }

    void Value(byte[] type, object? value)
    {
        bool isNull = value is null or DBNull;
        if (type[0] == 0x26)
        {
            Byte(isNull ? (byte)0 : type[1]);
            if (!isNull) answer.Write(type[1] == 4 ? BitConverter.GetBytes(Convert.ToInt32(value))
                                                   : BitConverter.GetBytes(Convert.ToInt64(value)));
        }
        else if (type[0] == 0x6F)
        {
            Byte(isNull ? (byte)0 : (byte)8);
            if (isNull) return;
            var time = (DateTime)value!;
            Int((time.Date - new DateTime(1900, 1, 1)).Days);
            Int((long)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else
        {
            var bytes = isNull ? null : (type[0] == 0xA7 ? Cp1252 : Encoding.Unicode).GetBytes(Convert.ToString(value)!);
            Short(bytes?.Length ?? 0xFFFF);
            if (bytes != null) answer.Write(bytes);
        }
    }

    void Error(int number, string message, string procedure)
    {
        Byte(0xAA); Short(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + procedure.Length * 2 + 4);
        Int(number); Byte(1, 16); Short(message.Length); answer.Write(Encoding.Unicode.GetBytes(message));
        Name(""); Name(procedure); Int(1);
    }

    void Done(byte token, int status, long rows = 0)
    {
        Byte(token); Short(status); Short(0); answer.Write(BitConverter.GetBytes(rows));
    }

    void Byte(params byte[] bytes) => answer.Write(bytes);
    void Short(int value) => answer.Write(BitConverter.GetBytes((ushort)value));
    void Int(long value) => answer.Write(BitConverter.GetBytes((int)value));
    void Name(string name)
    {
        Byte((byte)name.Length);
        answer.Write(Encoding.Unicode.GetBytes(name));
    }

    // The answer, split into packets no larger than the login asked for; status 0x01 on the last.
    void Send()
    {
        var all = answer.ToArray();
        answer.SetLength(0);
        int size = packetSize - 8;
        for (int at = 0, id = 1; ; at += size, id++)
        {
            int length = Math.Min(size, all.Length - at);
            bool last = at + length >= all.Length;
            net.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0]);
            net.Write(all, at, length);
            if (last) return;
        }
    }
}
