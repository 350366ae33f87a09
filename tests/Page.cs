/*
 * Connects over loopback and performs the HTTP upgrade in the constructor, keeping the raw
 * response headers. It then writes masked client frames and reads unmasked server frames with
 * single-byte lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// A page's WebSocket, spoken by hand over a TcpClient.
internal sealed class Page : IDisposable
{
    internal const string Origin = "http://localhost:8000";
    private readonly TcpClient client;
    internal readonly NetworkStream Stream;
    internal readonly string Response;
    internal Page(int port, string origin = Origin, string key = "dGhlIHNhbXBsZSBub25jZQ==")
    {
        client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 }; Stream = client.GetStream();
        Write(Encoding.ASCII.GetBytes("GET /input HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nOrigin: " + origin +
            "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n"));
        var response = new StringBuilder();
        // Reads one byte at a time up to the blank line, stopping at end of stream, which leaves a
        // partial response.
        while (!response.ToString().EndsWith("\r\n\r\n")) { int value = Stream.ReadByte(); if (value < 0) break; response.Append((char)value); }
        Response = response.ToString();
    }
    /// <summary>
    /// Port 0 lets the system pick a free port, which is released before the server binds it.
    /// </summary>
    internal static int FreePort()
    { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    internal void Write(params byte[] bytes) { Stream.Write(bytes, 0, bytes.Length); }
    internal void Send(int opcode, byte[] payload)
    {
        // The length is OR-ed with the mask bit and has no extended form, so payloads must stay
        // under 126 bytes. The mask key is 1, 2, 3, 4, matching i % 4 + 1 below.
        var frame = new List<byte> { (byte)(0x80 | opcode), (byte)(0x80 | payload.Length), 1, 2, 3, 4 };
        for (int i = 0; i < payload.Length; i++) frame.Add((byte)(payload[i] ^ (i % 4 + 1)));
        Write(frame.ToArray());
    }
    internal void Send(string text) { Send(1, Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// Treats the second byte as the whole length and returns the opcode from the low nibble.
    /// </summary>
    internal int Read(out byte[] payload)
    { int first = Stream.ReadByte(); payload = new BinaryReader(Stream).ReadBytes(Stream.ReadByte()); return first & 0x0F; }
    internal string ReadText() { byte[] payload; Assert.Equal(1, Read(out payload)); return Encoding.UTF8.GetString(payload); }
    /// <summary>
    /// The close code is big-endian, so bytes 3 and 240 give 3 × 256 + 240 = 1008.
    /// </summary>
    internal int ReadClose() { byte[] payload; Assert.Equal(8, Read(out payload)); return (payload[0] << 8) | payload[1]; }
    internal bool Closed() { return Stream.ReadByte() < 0; }
    public void Dispose() { client.Close(); }
}
