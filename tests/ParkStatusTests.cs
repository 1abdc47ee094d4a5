/*
 * These tests check ParkStatus, which reads a list of HUD marks through a delegate. Tests edit
 * that list after construction and the results change, so the list is read again on every call.
 * They cover the open state from text labels, the need for a single visible day and clock, and the
 * two-step closed-then-open calibration of a badge that differs only by its asset.
 */
using System.Collections.Generic;
using Sydania.Waterpark;
using Xunit;
using Mark = Sydania.Waterpark.ParkStatus.Mark;

public class ParkStatusTests
{
    private static readonly Mark Day = new(1, 2, 10, 0.10f, 0.05f, 2f, "Day 3");
    private static readonly Mark Clock = new(1, 2, 11, 0.20f, 0.05f, 2f, "10:30");
    /// <summary>
    /// The HUD starts with one Day mark and one Clock mark, and tests add or replace entries.
    /// </summary>
    private readonly List<Mark> hud = new() { Day, Clock };
    private readonly ParkStatus park;

    public ParkStatusTests() => park = new ParkStatus(() => hud);

    /// <summary>
    /// Badges all have the text "Lever" and differ only by the asset string, so calibration can
    /// only tell them apart by artwork.
    /// </summary>
    private static Mark Badge(string asset) => new(1, 2, 12, 0.30f, 0.05f, 3f, "Lever", asset);

    [Theory]
    [InlineData(true, "OPEN")]
    [InlineData(false, "CLOSED")]
    [InlineData(false, "OPEN", "Closed")]
    public void TheHudsLabelsTellTheState(bool open, params string[] labels)
    {
        // Ids start at hud.Count + 20 so they never clash with the fixed marks. The third case
        // shows that an OPEN label next to a "Closed" one does not count as open.
        foreach (var label in labels) hud.Add(new Mark(1, 2, hud.Count + 20, 0.30f, 0.05f, 2f, label));
        Assert.Equal(open, park.IsOpen(out _));
    }

    [Fact]
    public void NoUniqueDayAndClockIsUnreadable()
    {
        // A second Clock with a new Id and X makes the clock ambiguous, so even the OPEN label is
        // not trusted.
        hud.Add(Clock with { Id = 13, X = 0.22f });
        hud.Add(new Mark(1, 2, 14, 0.30f, 0.05f, 2f, "OPEN"));
        Assert.False(park.IsOpen(out var reason));
        Assert.Equal("no unique visible day and clock on the English park HUD", reason);
    }

    [Fact]
    public void ClosedThenOpenCalibrationMakesIsOpenFollowTheBadge()
    {
        hud.Add(Badge("1"));
        Assert.StartsWith("captured the closed badge", park.CaptureClosed());
        hud[2] = Badge("2");
        Assert.Equal("calibrated the open and closed badge for this HUD", park.CaptureOpen());
        Assert.True(park.IsOpen(out _));
        // Putting asset "1" back, the closed capture, turns IsOpen false again.
        hud[2] = Badge("1");
        Assert.False(park.IsOpen(out var reason));
        Assert.Equal("calibrated park badge is closed or unrecognised", reason);
    }

    [Fact]
    public void CalibrationIsRejectedOutOfOrderOrWithoutOneArtworkChange()
    {
        hud.Add(Badge("1"));
        Assert.Equal("capture the closed badge first in this park", park.CaptureOpen());
        park.CaptureClosed();
        // Asset "1" is still showing, so there is no change between the closed and open captures.
        Assert.Equal("no single badge artwork change found; calibration declined", park.CaptureOpen());
        hud.Add(new Mark(1, 2, 20, 0.30f, 0.05f, 2f, "OPEN"));
        Assert.Equal("closed calibration rejected: HUD shows OPEN", park.CaptureClosed());
    }

    [Fact]
    public void AnotherHudDropsTheCalibration()
    {
        hud.Add(Badge("1"));
        park.CaptureClosed();
        hud[2] = Badge("2");
        park.CaptureOpen();
        // A Day mark with a new Id counts as another HUD and drops the calibration. Restoring the
        // original Day does not bring the calibration back.
        hud[0] = Day with { Id = 30 };
        Assert.False(park.IsOpen(out _));
        hud[0] = Day;
        Assert.False(park.IsOpen(out var reason));
        Assert.StartsWith("park badge unreadable", reason);
    }
}
