/*
 * These tests feed Settings.Parse raw config lines and collect its warnings to check parsing,
 * rejection of bad values and the test and panic key rules.
 */
using System.Collections.Generic;
using Sydania.Waterpark;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void FullConfigAppliesEveryKey()
    {
        var warnings = new List<string>();
        // Keys are matched without regard to case and trimmed around '=', and comment lines are
        // skipped. Key names come back upper case and the log level lower case.
        var settings = Settings.Parse(new[] { "# comment", "ENABLED=false", "websocket_url = ws://localhost:9000/events?a=b", "Gift_Name=Heart Me",
            "boost_mps=1.5", "test_key=f2", "panic_key=f12", "log_level=DEBUG" }, warnings.Add);
        Assert.Empty(warnings);
        Assert.False(settings.Enabled);
        Assert.Equal("ws://localhost:9000/events?a=b", settings.Url.ToString());
        Assert.Equal("Heart Me", settings.GiftName);
        Assert.Equal(1.5f, settings.BoostMps);
        Assert.Equal(("F2", "F12", "debug"), (settings.TestKey, settings.PanicKey, settings.LogLevel));
    }

    [Fact]
    public void BadEntriesAreWarnedAboutByLineAndKeepTheDefaults()
    {
        var warnings = new List<string>();
        var settings = Settings.Parse(new[] { "gift_name", "=Rose", "", "websocket_url=http://localhost:21213/", "boost_mps=0.2",
            "boost_mps=3.5", "test_key=F6", "colour=red" }, warnings.Add);
        Assert.Equal(new[] { 1, 2, 4, 5, 6, 7, 8 }, warnings.ConvertAll(w => int.Parse(w.Split(' ')[^1].TrimEnd('.'))));
        // Every rejected entry leaves its default in place.
        Assert.Equal(("Rose", "ws://localhost:21213/", 3f, "F8"), (settings.GiftName, settings.Url.ToString(), settings.BoostMps, settings.TestKey));
    }

    [Fact]
    public void EqualTestAndPanicKeysMovePanic()
    {
        var warnings = new List<string>();
        // With test_key f9, panic moves to F8. With both keys set to F5, panic moves to F9. Each
        // collision adds one warning, giving two.
        Assert.Equal("F8", Settings.Parse(new[] { "test_key=f9" }, warnings.Add).PanicKey);
        Assert.Equal("F9", Settings.Parse(new[] { "panic_key=F5", "test_key=f5" }, warnings.Add).PanicKey);
        Assert.Equal(2, warnings.Count);
    }
}
