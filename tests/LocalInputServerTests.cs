/*
 * Tests LocalInputServer end to end over loopback sockets, using Page to speak WebSocket by hand.
 * Each test gets a fresh server on a free port. Its receive callback records each message and
 * replies with enabled unless the message has an off key, plus the message type as seen. Its
 * disconnect callback queues the reported binding. ProgramTests runs Main on a thread with console
 * input and output replaced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public sealed class LocalInputServerTests : IDisposable
{
    private readonly int port = Page.FreePort();
    private readonly ConcurrentQueue<Dictionary<string, object>> received = new ConcurrentQueue<Dictionary<string, object>>(), gone = new ConcurrentQueue<Dictionary<string, object>>();
    private readonly LocalInputServer server;
    public LocalInputServerTests()
    {
        server = new LocalInputServer(Page.Origin, port,
            message => { received.Enqueue(message); return new Dictionary<string, object> { { "enabled", !message.ContainsKey("off") }, { "seen", message["type"] } }; },
            gone.Enqueue);
        server.Start();
    }
    public void Dispose() { server.Stop(); }
    /// <summary>
    /// Polls up to 500 times at 10 ms, about five seconds, then asserts once more so that a
    /// condition that never holds fails the test.
    /// </summary>
    internal static void Until(Func<bool> condition)
    { for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10); Assert.True(condition()); }

    [Fact]
    public void HandshakeChecksOriginAndKey()
    {
        // The default key and its expected accept value match, while a foreign origin or a
        // different key gets 403.
        using (var page = new Page(port))
        { Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", page.Response); Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", page.Response); }
        using (var page = new Page(port, "http://localhost:9000")) Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", page.Response);
        using (var page = new Page(port, key: "c2hvcnQ=")) Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", page.Response);
    }

    [Fact]
    public void BindAndInputReachReceiveAndGetCapabilities()
    {
        using (var page = new Page(port))
        {
            page.Send("{\"type\":\"bind\",\"page\":\"editor\"}");
            Assert.Equal("{\"enabled\":true,\"seen\":\"bind\"}", page.ReadText());
            page.Send("{\"type\":\"key\",\"code\":65}");
            Assert.Equal("{\"enabled\":true,\"seen\":\"key\"}", page.ReadText());
        }
        Dictionary<string, object>[] messages = received.ToArray();
        Assert.Equal("editor", messages[0]["page"]); Assert.Equal(65, messages[1]["code"]); Assert.Equal(2, messages.Length);
    }

    /// <summary>
    /// Each case ends with a message that must close with 1008: input before any bind, a second
    /// bind, or a bind whose reply has enabled false.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"key\"}")]
    [InlineData("{\"type\":\"bind\"}", "{\"type\":\"bind\"}")]
    [InlineData("{\"type\":\"bind\",\"off\":1}")]
    public void BrokenMessageRulesClosePolicy(params string[] messages)
    {
        using (var page = new Page(port))
        {
            // Each earlier message gets a text reply, which must be read before the last message
            // is sent.
            for (int i = 0; i < messages.Length - 1; i++) { page.Send(messages[i]); page.ReadText(); }
            page.Send(messages[messages.Length - 1]);
            Assert.Equal(1008, page.ReadClose());
        }
    }

    [Fact]
    public void PingIsAnsweredAndBadFramesAreClosed()
    {
        byte[] payload;
        using (var page = new Page(port))
        {
            // Opcode 9 is a ping, and the pong (opcode 10) must echo its payload.
            page.Send(9, new byte[] { 7, 8 });
            Assert.Equal(10, page.Read(out payload)); Assert.Equal(new byte[] { 7, 8 }, payload);
            // 0x81 0x00 is a text frame without the mask bit, which is expected to close with
            // 1002.
            page.Write(0x81, 0x00); Assert.Equal(1002, page.ReadClose());
        }
        using (var page = new Page(port)) { page.Send(2, new byte[] { 1 }); Assert.Equal(1003, page.ReadClose()); }
        // 0xFF sets the mask bit with length code 127, the 64-bit form, and expects 1009 before
        // any length bytes follow.
        using (var page = new Page(port)) { page.Write(0x81, 0xFF); Assert.Equal(1009, page.ReadClose()); }
    }

    [Fact]
    public void OnlyABoundPageIsReportedGone()
    {
        // A page that only sends a close frame gets a close back, then end of stream, and is never
        // reported gone.
        using (var page = new Page(port)) { byte[] payload; page.Send(8, new byte[0]); Assert.Equal(8, page.Read(out payload)); Assert.True(page.Closed()); }
        using (var page = new Page(port)) { page.Send("{\"type\":\"bind\",\"page\":\"editor\"}"); page.ReadText(); page.Send("{\"type\":\"key\"}"); page.ReadText(); }
        // The report may come after the second page is disposed, hence the polling; afterwards
        // only the bind message is queued.
        Until(() => gone.Count > 0);
        Dictionary<string, object> binding; Assert.True(gone.TryDequeue(out binding));
        Assert.Equal("editor", binding["page"]); Assert.Empty(gone);
    }

    [Fact]
    public void AFifthPageIsClosed()
    {
        var pages = new List<Page>();
        for (int i = 0; i < 4; i++) pages.Add(new Page(port));
        // The fifth raw connection sends nothing and expects end of stream, since a 2000 ms
        // timeout would throw instead.
        using (var fifth = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 2000 }) Assert.Equal(-1, fifth.GetStream().ReadByte());
        pages.ForEach(page => page.Dispose());
    }

    [Fact]
    public void StopClosesPages()
    {
        using (var page = new Page(port)) { page.Send("{\"type\":\"bind\"}"); page.ReadText(); server.Stop(); Assert.True(page.Closed()); }
    }
}

public sealed class ProgramTests
{
    /// <summary>
    /// Console input whose ReadLine blocks until Enter is released, so Main keeps serving until the
    /// test lets it return.
    /// </summary>
    private sealed class Keyboard : TextReader
    {
        internal readonly SemaphoreSlim Enter = new SemaphoreSlim(0);
        public override string ReadLine() { Enter.Wait(); return ""; }
    }

    [Fact]
    public void MainPrintsMessagesUntilEnter()
    {
        int port = Page.FreePort(); var output = new StringWriter(); var keyboard = new Keyboard();
        Console.SetOut(output); Console.SetIn(keyboard);
        int code = -1; var main = new Thread(() => code = Program.Main(new[] { Page.Origin, port.ToString() })); main.Start();
        LocalInputServerTests.Until(() => output.ToString().Contains("ws://127.0.0.1:" + port + "/input"));
        using (var page = new Page(port)) { page.Send("{\"type\":\"bind\",\"page\":\"editor\"}"); Assert.Equal("{\"enabled\":true}", page.ReadText()); }
        LocalInputServerTests.Until(() => output.ToString().Contains("{\"type\":\"bind\",\"page\":\"editor\"}"));
        keyboard.Enter.Release();
        Assert.True(main.Join(5000)); Assert.Equal(0, code);
    }
}
