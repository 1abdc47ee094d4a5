/*
 * These tests drive Bridge with Settings parsed from config lines and check the log lines it sends
 * to a shared queue. Frames go in through AcceptFrame or a real WebSocket server via RunAsync, and
 * Test adds the test-key action. Queued actions run only when Drain is called with an effect
 * delegate, and the counting Effect delegate shows how many ran.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sydania.Waterpark;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// This gift frame is in Event API shape. Other tests make variants by string replacement, for
    /// example by putting giftType and repeatEnd fields in front of repeatCount.
    /// </summary>
    private const string Rose = "{\"event\":\"gift\",\"data\":{\"giftName\":\"Rose\",\"repeatCount\":5,\"user\":{\"nickname\":\"ana\"}}}";
    /// <summary>
    /// A concurrent queue lets the test read lines that RunAsync may log on other threads.
    /// </summary>
    private readonly ConcurrentQueue<string> lines = new();
    private int runs;

    /// <summary>
    /// Warnings from Settings.Parse are discarded, and an empty config gives the defaults.
    /// </summary>
    private Bridge NewBridge(params string[] config) => new(Settings.Parse(config, _ => { }), lines.Enqueue);

    /// <summary>
    /// The returned "done" shows up in the "Action result: done (...)" log lines.
    /// </summary>
    private string Effect()
    {
        runs++;
        return "done";
    }

    /// <summary>
    /// Two actions are queued, one from the gift and one from the test key. Three drains give two
    /// runs, so Drain runs at most one action per call and does nothing once the queue is empty.
    /// </summary>
    [Fact]
    public void AMatchingGiftQueuesOneActionAndDrainRunsOnePerCall()
    {
        var bridge = NewBridge();
        bridge.AcceptFrame(Rose);
        bridge.Test();
        bridge.Drain(Effect);
        Assert.Equal(1, runs);
        bridge.Drain(Effect);
        bridge.Drain(Effect);
        Assert.Equal(2, runs);
        Assert.Contains("Action result: done (gift='Rose' sender='ana' repeatCount=5)", lines);
        Assert.Contains("Action result: done (test key)", lines);
    }

    /// <summary>
    /// Only the frame with repeatEnd true queues an action, so two drains give one run. The
    /// disabled bridge writes to the same lines queue, which is how its "mod disabled" line is
    /// seen.
    /// </summary>
    [Fact]
    public void IgnoredGiftsAreLoggedAndAStreakQueuesOnceAtItsEnd()
    {
        var bridge = NewBridge();
        bridge.AcceptFrame(Rose.Replace("Rose", "Lion"));
        bridge.AcceptFrame(Rose.Replace("\"repeatCount\"", "\"giftType\":1,\"repeatEnd\":false,\"repeatCount\""));
        bridge.AcceptFrame("{\"event\":");
        NewBridge("enabled=false").AcceptFrame(Rose);
        bridge.AcceptFrame(Rose.Replace("\"repeatCount\"", "\"giftType\":1,\"repeatEnd\":true,\"repeatCount\""));
        bridge.Drain(Effect);
        bridge.Drain(Effect);
        Assert.Equal(1, runs);
        Assert.Contains(lines, l => l.StartsWith("Gift ignored, name does not match: gift='Lion'"));
        Assert.Contains(lines, l => l.StartsWith("Gift ignored, waiting for streak end:"));
        Assert.Contains(lines, l => l.StartsWith("Ignored malformed Event API JSON:"));
        Assert.Contains(lines, l => l.StartsWith("Gift ignored, mod disabled:"));
    }

    /// <summary>
    /// Each cancelled action is logged, and the count line comes last.
    /// </summary>
    [Fact]
    public void PanicCancelsWhatIsQueued()
    {
        var bridge = NewBridge();
        bridge.AcceptFrame(Rose);
        bridge.Test();
        bridge.Panic();
        bridge.Drain(Effect);
        Assert.Equal(0, runs);
        Assert.Contains("Action cancelled by panic: test key", lines);
        Assert.Equal("Panic cleared 2 queued action(s).", lines.Last());
    }

    /// <summary>
    /// The exception's message is logged as a failure and does not leave Drain.
    /// </summary>
    [Fact]
    public void AnEffectThatThrowsIsLoggedAsFailed()
    {
        var bridge = NewBridge();
        bridge.Test();
        bridge.Drain(() => throw new InvalidOperationException("no park"));
        Assert.Equal("Action failed: no park (test key)", lines.Last());
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which the HTTP listener then reuses.
    /// </summary>
    [Fact]
    public async Task RunAsyncQueuesGiftsFromTheEventApiAndDropsOversizedMessages()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        using var stop = new CancellationTokenSource();
        var run = NewBridge($"websocket_url=ws://localhost:{port}/").RunAsync(stop.Token);

        var client = (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        // A 300 KiB message must be dropped as oversized. The gift that follows still gets queued,
        // so the connection stays open after the drop.
        await client.SendAsync(new byte[300 * 1024], WebSocketMessageType.Text, true, default);
        await client.SendAsync(Encoding.UTF8.GetBytes(Rose), WebSocketMessageType.Text, true, default);
        // The test polls for up to 100 × 50 ms, about 5 s, for the gift to be queued.
        for (var wait = 0; wait < 100 && !lines.Any(l => l.StartsWith("Queued one action")); wait++) await Task.Delay(50);
        stop.Cancel();
        // Awaiting run after the cancel makes sure the disconnect line has been written before the
        // asserts.
        await run;

        Assert.Contains("Ignored oversized Event API message.", lines);
        Assert.Contains("Queued one action: gift='Rose' sender='ana' repeatCount=5", lines);
        Assert.Equal("Disconnected. Gift listener stopped.", lines.Last());
    }

    [Fact]
    public async Task RunAsyncReturnsAtOnceWhenDisabled()
    {
        await NewBridge("enabled=false").RunAsync(CancellationToken.None);
        Assert.Equal(new[] { "Disabled in config." }, lines);
    }
}
