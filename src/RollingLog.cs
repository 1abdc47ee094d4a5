/*
 * Appends UTC-timestamped lines to one file and, when the next line would push it past 1 MB, moves
 * it to the same path with ".1" added, replacing any earlier backup. Each message is capped and
 * flattened to one line before writing. Writes are serialized by a lock, and I/O or permission
 * failures are reported through Trace instead of thrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sydania.Waterpark;

/// <summary>
/// Small local log with one small rollover file.
/// </summary>
public sealed class RollingLog
{
    private const long MaxBytes = 1024 * 1024;
    private readonly string path;
    private readonly bool debug;
    private readonly object gate = new();

    public RollingLog(string filePath, string logLevel)
    {
        // The path is resolved and its directory created once, at construction, so a bad path
        // fails here rather than on each write.
        path = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        debug = logLevel == "debug";
    }

    public void Debug(string message) { if (debug) Write("DEBUG " + message); }

    public void Write(string message)
    {
        var line = new StringBuilder(512).Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z' ", CultureInfo.InvariantCulture));
        // Messages are cut to 600 characters and control characters become spaces, keeping each
        // entry on one line.
        var length = Math.Min(message.Length, 600);
        for (var index = 0; index < length; index++) line.Append(char.IsControl(message[index]) ? ' ' : message[index]);
        line.AppendLine();
        var bytes = Encoding.UTF8.GetBytes(line.ToString());
        lock (gate)
        {
            try
            {
                var file = new FileInfo(path);
                // Example: 1,048,500 bytes on disk plus a 100-byte line exceeds 1,048,576, so the
                // file rolls over and the line starts a fresh file.
                if (file.Exists && file.Length + bytes.Length > MaxBytes) File.Move(path, path + ".1", true);
                // FileShare.Read lets other processes read the log while it is open for append.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (IOException error) { Trace.TraceError("TT Interactive could not write its log: " + error.Message); }
            catch (UnauthorizedAccessException error) { Trace.TraceError("TT Interactive could not write its log: " + error.Message); }
        }
    }
}
