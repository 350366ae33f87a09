using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LocalInputServer
{
    private readonly string origin;
    private readonly int port;
    private readonly Func<Dictionary<string, object>, Dictionary<string, object>> receive;
    private readonly Action<Dictionary<string, object>> disconnected;
    private TcpListener listener;
    private volatile bool stopping;
    private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
    private readonly object gate = new object();
    internal LocalInputServer(string origin, int port, Func<Dictionary<string, object>, Dictionary<string, object>> receive, Action<Dictionary<string, object>> disconnected)
    { this.origin = origin; this.port = port; this.receive = receive; this.disconnected = disconnected; }
    internal void Start()
    { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(4); Task.Run(AcceptLoop); }
    internal void Stop()
    {
        stopping = true; if (listener != null) listener.Stop();
        lock (gate) foreach (var client in clients) client.Close();
    }
    private void AcceptLoop()
    {
        while (!stopping)
        {
            TcpClient client;
            // An accept failure ends the loop only after Stop. Otherwise it retries.
            try { client = listener.AcceptTcpClient(); } catch { if (stopping) break; continue; }
            lock (gate)
            {
                // At most 4 clients at once. Extra connections are closed straight away.
                if (clients.Count >= 4) { client.Close(); continue; }
                clients.Add(client);
            }
            Task.Run(() =>
            {
                // disconnected runs only for clients that completed a bind.
                bool bound = false; Dictionary<string, object> binding = null;
                try { Handle(client, ref bound, ref binding); }
                catch { }
                finally { client.Close(); lock (gate) clients.Remove(client); if (bound) disconnected(binding); }
            });
        }
    }
    private void Handle(TcpClient client, ref bool bound, ref Dictionary<string, object> binding)
    {
        client.NoDelay = true; client.ReceiveTimeout = 3000; client.SendTimeout = 3000;
        using (NetworkStream stream = client.GetStream())
        {
            var raw = new List<byte>();
            while (true)
            {
                int value = stream.ReadByte();
                if (value < 0) return; raw.Add((byte)value);
                int count = raw.Count; if (count > 8192) return;
                // Reading one byte at a time stops exactly at the blank line, so frame bytes are
                // never consumed as headers.
                if (count >= 4 && raw[count - 4] == 13 && raw[count - 3] == 10 && raw[count - 2] == 13 && raw[count - 1] == 10) break;
            }
            string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':'); if (colon < 1) continue;
                // A repeated header drops the connection with no response.
                string key = lines[i].Substring(0, colon); if (headers.ContainsKey(key)) return;
                headers[key] = lines[i].Substring(colon + 1).Trim();
            }
            string origin, host, webSocketKey, upgrade, connection, version;
            // Host must be exactly the loopback address with this port, and Origin must match
            // exactly.
            bool valid = lines[0] == "GET /input HTTP/1.1" &&
                headers.TryGetValue("Origin", out origin) && origin == this.origin &&
                headers.TryGetValue("Host", out host) && host == "127.0.0.1:" + port &&
                headers.TryGetValue("Upgrade", out upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase) &&
                headers.TryGetValue("Connection", out connection) && connection.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0 &&
                headers.TryGetValue("Sec-WebSocket-Version", out version) && version == "13";
            if (!valid || !headers.TryGetValue("Sec-WebSocket-Key", out webSocketKey)) { WriteHttpError(stream); return; }
            byte[] keyBytes;
            try { keyBytes = Convert.FromBase64String(webSocketKey); } catch { WriteHttpError(stream); return; }
            if (keyBytes.Length != 16) { WriteHttpError(stream); return; }
            string accept;
            using (SHA1 sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(webSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 16 };
            while (!stopping)
            {
                int first = stream.ReadByte(); if (first < 0) return; int second = stream.ReadByte(); if (second < 0) return;
                int opcode = first & 0x0F;
                // A frame must have FIN set and no reserved bits, because fragmented or extension
                // frames are not handled, and every client frame must be masked. Any of these
                // faults closes with code 1002.
                if ((first & 0x70) != 0 || (first & 0x80) == 0 || (second & 0x80) == 0) { CloseFrame(stream, 1002); return; }
                int length = second & 0x7F;
                // A length of 126 means a big-endian 16-bit length follows. For example, bytes
                // 0x01 0x00 give 256.
                if (length == 126) { byte[] ext = ReadExactly(stream, 2); length = (ext[0] << 8) | ext[1]; }
                else if (length == 127) { CloseFrame(stream, 1009); return; }
                // Control frames (opcode 8 and up) may carry at most 125 bytes. Data is capped to
                // match MaxJsonLength.
                if (length > 16384 || (opcode >= 8 && length > 125)) { CloseFrame(stream, 1009); return; }
                byte[] mask = ReadExactly(stream, 4); byte[] payload = ReadExactly(stream, length);
                // Unmask by XOR with the key, repeating every 4 bytes. Byte 5 uses mask[1].
                for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 8) { WriteFrame(stream, 8, payload); return; }
                if (opcode == 9) { WriteFrame(stream, 10, payload); continue; }
                if (opcode == 10) continue;
                if (opcode != 1) { CloseFrame(stream, 1003); return; }
                // The strict decoder throws on invalid UTF-8. The outer catch then drops the
                // connection without a close frame.
                Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
                object type;
                if (message == null || !message.TryGetValue("type", out type) ||
                    (!bound && !object.Equals(type, "bind")) || (bound && object.Equals(type, "bind"))) { CloseFrame(stream, 1008); return; }
                Dictionary<string, object> capabilities = receive(message);
                object enabled;
                if (capabilities == null || !capabilities.TryGetValue("enabled", out enabled) || !object.Equals(enabled, true)) { CloseFrame(stream, 1008); return; }
                // Only the first message is kept as the binding. A bound client gets a longer idle
                // timeout.
                if (!bound) binding = message; bound = true; client.ReceiveTimeout = 8000;
                WriteFrame(stream, 1, Encoding.UTF8.GetBytes(serializer.Serialize(capabilities)));
            }
        }
    }
    private static byte[] ReadExactly(Stream stream, int length)
    {
        var bytes = new byte[length]; int read = 0;
        while (read < length) { int value = stream.Read(bytes, read, length - read); if (value == 0) throw new EndOfStreamException(); read += value; }
        return bytes;
    }
    private static void WriteHttpError(Stream stream)
    {
        byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        stream.Write(bytes, 0, bytes.Length);
    }
    /// <summary>
    /// Close codes are sent big-endian, so 1008 becomes 0x03 0xF0.
    /// </summary>
    private static void CloseFrame(Stream stream, int code) { WriteFrame(stream, 8, new[] { (byte)(code >> 8), (byte)code }); }
    private static void WriteFrame(Stream stream, int opcode, byte[] payload)
    {
        stream.WriteByte((byte)(0x80 | opcode));
        if (payload.Length < 126) stream.WriteByte((byte)payload.Length);
        else { stream.WriteByte(126); stream.WriteByte((byte)(payload.Length >> 8)); stream.WriteByte((byte)payload.Length); }
        stream.Write(payload, 0, payload.Length);
    }
}
