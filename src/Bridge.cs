/*
 * Listens on a WebSocket for JSON event messages and turns each gift event whose name matches the
 * configured gift into one queued action label. RunAsync keeps reconnecting every three seconds
 * until the stop token fires. ReceiveAsync reassembles fragments and hands complete text messages
 * to AcceptFrame, which filters them and calls Enqueue. A caller runs queued actions one at a time
 * through Drain, and Panic empties the queue. The queue and the generation counter are shared
 * under one lock, and a message is dropped if a panic happened after it began arriving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Sydania.Waterpark;

/// <summary>
/// Connects to TikFinity, parses only JSON WebSocket messages, and turns one qualifying gift into one queued world boost.
/// </summary>
public sealed class Bridge
{
    /// <summary>
    /// Upper bound on one reassembled text message (262144 bytes); a larger message is discarded
    /// whole, not truncated.
    /// </summary>
    private const int MaxFrameBytes = 256 * 1024;
    private readonly Settings settings;
    private readonly Action<string> log;
    private readonly object gate = new();
    /// <summary>
    /// FIFO of action labels waiting for Drain; only read or changed while holding gate.
    /// </summary>
    private readonly Queue<string> pending = new();
    /// <summary>
    /// Bumped by each Panic; a frame remembers the value it started with, and Enqueue accepts it
    /// only if that value is still current.
    /// </summary>
    private long generation;

    public Bridge(Settings settings, Action<string> log)
    {
        this.settings = settings;
        this.log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        if (!settings.Enabled)
        {
            log("Disabled in config.");
            return;
        }

        var endpoint = settings.Url.Scheme + "://" + settings.Url.Authority;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                Debug("Connecting to " + endpoint);
                await socket.ConnectAsync(settings.Url, stop).ConfigureAwait(false);
                log("Connected to " + endpoint);
                await ReceiveAsync(socket, stop).ConfigureAwait(false);
                log("Disconnected by TikFinity.");
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only cancellation of the stop token ends the loop; any other failure is logged
                // and followed by the retry delay.
                break;
            }
            catch (Exception error)
            {
                log("Disconnected or unable to connect: " + error.Message);
            }

            try
            {
                // The delay observes the stop token, so shutdown does not wait out the three
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(3), stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
        }

        log("Disconnected. Gift listener stopped.");
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken stop)
    {
        // Messages larger than this 8 KB buffer arrive over several receives and are appended to
        // message.
        var buffer = new ArraySegment<byte>(new byte[8192]);
        using var message = new MemoryStream();
        var oversized = false;
        var firstPart = true;
        var messageGeneration = 0L;
        while (!stop.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, stop).ConfigureAwait(false);
            stop.ThrowIfCancellationRequested();
            // Generation is sampled only on a message's first fragment, so a panic while a long
            // message is still arriving cancels it as well.
            if (firstPart) messageGeneration = Interlocked.Read(ref generation);
            // Becomes true after a final fragment, so the next receive starts a new message.
            firstPart = result.EndOfMessage;
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Replies to the server's close, then returns so RunAsync logs and reconnects.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stop).ConfigureAwait(false);
                return;
            }
            if (result.MessageType == WebSocketMessageType.Text && !oversized)
            {
                // Once set, later fragments are skipped until EndOfMessage resets the flag; e.g.
                // 200 KB buffered plus a 64 KB fragment exceeds 256 KB and the message is dropped.
                oversized = message.Length + result.Count > MaxFrameBytes;
                if (!oversized) message.Write(buffer.Array!, 0, result.Count);
            }
            if (result.EndOfMessage)
            {
                if (oversized) log("Ignored oversized Event API message.");
                else if (result.MessageType == WebSocketMessageType.Text) AcceptFrame(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), messageGeneration);
                // Reuses the same stream for the next message.
                message.SetLength(0);
                oversized = false;
            }
        }
    }

    /// <summary>
    /// Uses the generation current at call time, so only a panic occurring before Enqueue takes the
    /// lock cancels it.
    /// </summary>
    public void AcceptFrame(string frame) => AcceptFrame(frame, Interlocked.Read(ref generation));

    private void AcceptFrame(string frame, long frameGeneration)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root = document.RootElement;
            // Non-gift events are dropped without logging.
            if (ReadText(root, "event") != "gift") return;
            var data = Read(root, "data");
            // Falls back from data.giftName to data.giftDetails.giftName; blank strings count as
            // missing.
            var giftName = ReadText(data, "giftName") ?? ReadText(Read(data, "giftDetails"), "giftName") ?? "";
            var user = Read(data, "user");
            var sender = ReadText(user, "nickname") ?? ReadText(data, "nickname") ?? ReadText(data, "uniqueId") ?? ReadText(user, "uniqueId") ?? "(unknown viewer)";
            // Missing, non-numeric, zero or negative counts become 1; the count only appears in
            // the log, since one qualifying gift queues exactly one action.
            var repeatCount = Math.Max(1, ReadInt(data, "repeatCount", 1));
            var giftType = ReadInt(data, "giftType", -1);
            var repeatEnd = Read(data, "repeatEnd");
            // With giftType 1 or absent, a repeatEnd present but not true means the gift is still
            // repeating; e.g. repeatEnd false is ignored and the later repeatEnd true frame queues
            // once. Without repeatEnd the gift counts at once.
            var waitingForStreak = (giftType == 1 || giftType == -1) && repeatEnd.ValueKind != JsonValueKind.Undefined && !IsTrue(repeatEnd);
            var summary = $"gift='{Label(giftName)}' sender='{Label(sender)}' repeatCount={repeatCount}";
            if (!settings.Enabled) log("Gift ignored, mod disabled: " + summary);
            else if (!settings.GiftName.Equals(giftName.Trim(), StringComparison.OrdinalIgnoreCase)) log("Gift ignored, name does not match: " + summary);
            else if (waitingForStreak) log("Gift ignored, waiting for streak end: " + summary);
            else Enqueue(summary, frameGeneration);
        }
        catch (JsonException error)
        {
            // Only JSON syntax errors are caught here; the frame is logged and skipped.
            log("Ignored malformed Event API JSON: " + error.Message);
        }
    }

    /// <summary>
    /// Yields a default element (Undefined) when the parent is not an object or lacks the key, so
    /// chained reads on missing data do not throw.
    /// </summary>
    private static JsonElement Read(JsonElement parent, string key) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out var value) ? value : default;

    private static string? ReadText(JsonElement parent, string key)
    {
        var value = Read(parent, key);
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Non-strings and whitespace-only strings become null so the ?? chains fall through.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static int ReadInt(JsonElement parent, string key, int fallback)
    {
        var value = Read(parent, key);
        // Fractional or out-of-range numbers fall back; numeric strings are parsed with invariant
        // culture.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        return fallback;
    }

    private static bool IsTrue(JsonElement field)
    {
        // Accepts JSON true, the number 1, "true" in any case, or "1".
        return field.ValueKind == JsonValueKind.True ||
               field.ValueKind == JsonValueKind.Number && field.TryGetInt32(out var one) && one == 1 ||
               field.ValueKind == JsonValueKind.String && (string.Equals(field.GetString(), "true", StringComparison.OrdinalIgnoreCase) || field.GetString() == "1");
    }

    private static string Label(string text)
    {
        // Caps at 96 characters and turns control characters into spaces so a summary stays on one
        // log line.
        var length = Math.Min(text.Length, 96);
        var builder = new StringBuilder(length);
        for (var index = 0; index < length; index++) builder.Append(char.IsControl(text[index]) ? ' ' : text[index]);
        return builder.ToString();
    }

    public void Test()
    {
        if (settings.Enabled) Enqueue("test key", Interlocked.Read(ref generation));
        else log("Test ignored, mod disabled.");
    }

    private void Enqueue(string source, long frameGeneration)
    {
        bool queued;
        lock (gate)
        {
            // Checked under the same lock Panic holds while bumping generation, so an action is
            // either queued before a panic clears it or rejected after.
            queued = frameGeneration == generation;
            if (queued) pending.Enqueue(source);
        }
        log((queued ? "Queued one action: " : "Action cancelled by panic: ") + source);
    }

    /// <summary>
    /// Runs at most one action per call; effect is invoked outside the lock so Enqueue and Panic
    /// are not blocked, and its exceptions are logged.
    /// </summary>
    public void Drain(Func<string> effect)
    {
        string? source;
        lock (gate)
        {
            if (pending.Count == 0) return;
            source = pending.Dequeue();
        }
        try { log("Action result: " + effect() + " (" + source + ")"); }
        catch (Exception error) { log("Action failed: " + error.Message + " (" + source + ")"); }
    }

    public void Panic()
    {
        string[] cancelled;
        lock (gate)
        {
            // Bumping inside the lock means no Enqueue can pass its check between the bump and the
            // clear.
            Interlocked.Increment(ref generation);
            cancelled = pending.ToArray();
            pending.Clear();
        }
        // Logging happens after the lock is released.
        foreach (var source in cancelled) log("Action cancelled by panic: " + source);
        log($"Panic cleared {cancelled.Length} queued action(s).");
    }

    /// <summary>
    /// Exact comparison relies on Settings storing the level lowercased.
    /// </summary>
    private void Debug(string text) { if (settings.LogLevel == "debug") log("DEBUG " + text); }
}
