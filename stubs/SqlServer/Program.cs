// Stand-in for SQL Server, which cannot be had here: on 127.0.0.1:1433 it speaks just enough TDS for
// a client to log in. PRELOGIN is answered with a version and ENCRYPTION = 2 (not supported), so the
// client goes on without TLS; LOGIN7 with LOGINACK (TDS 7.4) and DONE; any other message with DONE.
// It runs no SQL.
using System.Net;
using System.Net.Sockets;
using System.Text;

TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("TDS stand-in listening on 127.0.0.1:1433");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

// Each packet has an 8-byte header: type, status (bit 0: end of message), big-endian length, ...
static void Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        byte[] header = new byte[8];
        try
        {
            while (true)
            {
                stream.ReadExactly(header);
                stream.ReadExactly(new byte[(header[2] << 8 | header[3]) - 8]);
                if ((header[1] & 1) == 0)
                {
                    continue;
                }
                byte[] reply = header[0] switch
                {
                    0x12 => Prelogin(),
                    0x10 => LoginAck().Concat(Done()).ToArray(),
                    _ => Done()
                };
                byte[] packet = new byte[] { 0x04, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 };
                stream.Write(packet.Concat(reply).ToArray());
            }
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException)
        {
        }
    }
}

// Option list (token, offset, length), terminator 0xFF, then VERSION (15.0.2000) and ENCRYPTION.
static byte[] Prelogin()
{
    return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
}

// LOGINACK: interface 1, TDS version 0x74000004, program name, program version.
static byte[] LoginAck()
{
    byte[] name = Encoding.Unicode.GetBytes("TDS stand-in");
    List<byte> data = new List<byte> { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) };
    data.AddRange(name);
    data.AddRange(new byte[] { 15, 0, 0x07, 0xD0 });
    return new byte[] { 0xAD, (byte)data.Count, (byte)(data.Count >> 8) }.Concat(data).ToArray();
}

// DONE: status, current command, 8-byte row count, all zero.
static byte[] Done()
{
    byte[] done = new byte[13];
    done[0] = 0xFD;
    return done;
}
