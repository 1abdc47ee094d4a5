using System;
using System.IO;
using MelonLoader;
using Sydania.Waterpark;
using Xunit;

// The mod runs in the stand-in game, whose Unity objects and keys are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests
{
    // Runs the stand-in game in a fresh game folder with one frame a line, and returns what the game
    // printed and the mod's log.
    private static (string Output, string Log) Play(params string[] lines)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            var output = new StringWriter();
            Game.Run(typeof(Mod).Assembly.Location, new StringReader(string.Join("\n", lines)), output);
            return (output.ToString(), File.ReadAllText("UserData/TTInteractive.log"));
        }
        finally { Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public void TheTestKeyBoostsTheBodyWhileTheBadgeShowsOpen()
    {
        var (output, log) = Play("F8");
        Assert.Contains("Body speed: 5.00 m/s", output);
        Assert.Contains("Action result: boosted 1 bodies by 3 m/s (test key)", log);
    }

    [Fact]
    public void AClosedBadgeUsesTheActionUpAndBoostsNothing()
    {
        var (output, log) = Play("badge Park_Status-Closed", "F8", "badge Park_Status-Open");
        Assert.DoesNotContain("5.00", output);
        Assert.Contains("Action result: boosted nothing: park HUD is closed or ambiguous (test key)", log);
    }

    [Fact]
    public void F6AndShiftF6CalibrateUnnamedBadgeArtwork()
    {
        var (output, log) = Play("badge Lever_Down", "F8", "F6", "badge Lever_Up", "Shift+F6", "F8");
        Assert.Contains("Action result: boosted nothing: park badge unreadable", log);
        Assert.Contains("calibrated the open and closed badge for this HUD", log);
        Assert.Contains("Body speed: 5.00 m/s", output);
    }
}
