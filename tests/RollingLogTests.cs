/*
 * These tests check RollingLog's line format, its level filter and its rollover at one mebibyte,
 * using fresh temporary files.
 */
using System.IO;
using Sydania.Waterpark;
using Xunit;

public class RollingLogTests
{
    /// <summary>
    /// The random directory does not exist yet. The File.WriteAllText in the rollover test relies
    /// on the RollingLog constructor having created it.
    /// </summary>
    private static string NewPath() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "test.log");

    [Fact]
    public void WritesOneTimestampedLineWithControlCharactersBlanked()
    {
        var path = NewPath();
        new RollingLog(path, "info").Write("gift\nfrom\tana");
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ gift from ana\r?\n$", File.ReadAllText(path));
    }

    [Fact]
    public void DebugWritesOnlyAtLogLevelDebug()
    {
        var info = NewPath();
        var debug = NewPath();
        new RollingLog(info, "info").Debug("hidden");
        new RollingLog(debug, "debug").Debug("shown");
        // At level info, Debug does not even create the file.
        Assert.False(File.Exists(info));
        Assert.EndsWith(" DEBUG shown", File.ReadAllText(debug).TrimEnd());
    }

    [Fact]
    public void AnEntryThatWouldPassOneMebibyteRollsTheFileOver()
    {
        var path = NewPath();
        var log = new RollingLog(path, "info");
        // The file is filled to 30 bytes short of 1 MiB. A 21-character timestamp prefix plus
        // "fits" and a newline is at most 27 bytes, so it fits. The "rolls over" entry needs 32
        // bytes, so the old file moves to ".1" unchanged.
        File.WriteAllText(path, new string('x', 1024 * 1024 - 30));
        log.Write("fits");
        var full = new FileInfo(path).Length;
        log.Write("rolls over");
        Assert.Equal(full, new FileInfo(path + ".1").Length);
        Assert.EndsWith(" rolls over", File.ReadAllText(path).TrimEnd());
    }
}
