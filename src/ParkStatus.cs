/*
 * Reads the visible screen-space UI graphics of the running Unity game through reflection and
 * reduces each one to a Mark with a normalized position. From these marks it decides whether the
 * park HUD shows the park as open. ReadRow finds a single day label and clock pair and collects
 * the marks to the right of the clock as badges. IsOpen trusts badge text or artwork names first,
 * and otherwise falls back to a calibrated closed/open artwork pair. Calibration needs
 * CaptureClosed and then CaptureOpen on the same HUD instance; the two share closedSample and
 * pair, which ReadRow clears when the HUD changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Sydania.Waterpark;

sealed class ParkStatus
{
  /// <summary>
  /// Day matches "day" optionally followed by digits, such as "Day 12". Clock accepts hours 0 to 23
  /// with two-digit minutes and an optional AM/PM, such as "9:05 PM".
  /// </summary>
  static readonly Regex Day = new(@"^day(?:\s*[0-9]+)?$", RegexOptions.IgnoreCase);
  static readonly Regex Clock = new(@"^(?:[01]?[0-9]|2[0-3]):[0-5][0-9]\s*(?:[AP]M)?$", RegexOptions.IgnoreCase);
  readonly System.Func<List<Mark>> read;
  /// <summary>
  /// closedSample holds the first calibration step until CaptureOpen consumes it; pair is the
  /// finished calibration.
  /// </summary>
  Row? closedSample;
  Pair? pair;

  public ParkStatus() : this(UnityHud.Read) {}
  /// <summary>
  /// The reader is injectable, so marks can come from a source other than UnityHud.Read.
  /// </summary>
  internal ParkStatus(System.Func<List<Mark>> read) => this.read = read;

  public bool IsOpen(out string reason)
  {
    var row = ReadRow(out reason);
    if (row is null) return false;
    // A named state overrides calibration, and "ambiguous" (open and closed names both seen) is
    // reported as not open.
    if (NamedState(row) is { } named)
    {
      reason = named == "open" ? "park HUD shows OPEN" : "park HUD is closed or ambiguous";
      return named == "open";
    }
    // ReadRow has already dropped a pair whose HUD differs, so this mainly guards the case where
    // no calibration exists.
    if (pair is not null && SameHud(row, pair.Day, pair.Clock))
    {
      // Open requires the open artwork present and the closed artwork absent, so seeing both reads
      // as closed.
      var open = row.Badges.Any(m => SameAsset(m, pair.Open));
      var closed = row.Badges.Any(m => SameAsset(m, pair.Closed));
      reason = open && !closed ? "calibrated park badge is open" : "calibrated park badge is closed or unrecognised";
      return open && !closed;
    }
    reason = "park badge unreadable; show the English HUD or calibrate its closed and open artwork";
    return false;
  }

  public string CaptureClosed()
  {
    // Both fields are cleared first, so a failed capture leaves no partial calibration behind.
    pair = null;
    closedSample = null;
    var row = ReadRow(out var error);
    if (row is null) return error;
    if (NamedState(row) == "open") return "closed calibration rejected: HUD shows OPEN";
    // At least one artwork badge is needed so that CaptureOpen has something to compare against.
    if (!row.Badges.Any(IsArtwork)) return "no visible badge artwork found beside the clock";
    closedSample = row;
    return "captured the closed badge; open this park and capture the open badge";
  }

  public string CaptureOpen()
  {
    var open = ReadRow(out var error);
    if (open is null) return error;
    if (closedSample is null || !SameHud(open, closedSample.Day, closedSample.Clock))
      return "capture the closed badge first in this park";
    var named = NamedState(open);
    // A null state is accepted here, because unnamed artwork is exactly what calibration handles.
    if (named is "closed" or "ambiguous")
      return "open calibration rejected: HUD does not show OPEN";
    var before = closedSample.Badges.Where(IsArtwork).ToList();
    var after = open.Badges.Where(IsArtwork).ToList();
    var removed = before.Where(m => !after.Any(n => SameAsset(m, n))).ToList();
    var added = after.Where(m => !before.Any(n => SameAsset(m, n))).ToList();
    // Exactly one artwork must swap, in nearly the same place: a closed badge at X 0.40 and an
    // open one at 0.42 passes, but 0.44 exceeds the 0.03 limit.
    if (removed.Count != 1 || added.Count != 1 || Math.Abs(removed[0].X - added[0].X) > 0.03f || Math.Abs(removed[0].Y - added[0].Y) > 0.02f)
      return "no single badge artwork change found; calibration declined";
    pair = new Pair(open.Day, open.Clock, removed[0], added[0]);
    // Clearing the sample means a repeated CaptureOpen needs a fresh closed capture.
    closedSample = null;
    return "calibrated the open and closed badge for this HUD";
  }

  Row? ReadRow(out string reason)
  {
    try
    {
      // Exceptions from the reader or the reflection calls are caught below and returned as the
      // reason.
      var marks = read();
      // The day card and its clock are paired geometrically, not by hierarchy.
      var cards = marks.Where(m => m.Asset.Length == 0 && Day.IsMatch(m.Value))
        .SelectMany(day => marks, (day, clock) => (day, clock))
        .Where(a => a.clock.Asset.Length == 0 && Clock.IsMatch(a.clock.Value) &&
          a.day.Scene == a.clock.Scene && a.day.Canvas == a.clock.Canvas &&
          a.clock.X - a.day.X is > 0.025f and < 0.24f && Math.Abs(a.day.Y - a.clock.Y) < 0.043f)
        .Take(2).ToList();
      // Take(2) is enough to tell a unique pair from several; zero or two candidates both fail.
      if (cards.Count != 1) { reason = "no unique visible day and clock on the English park HUD"; return null; }
      var (day, clock) = cards[0];
      // The badge window scales with the day-to-clock gap. For example, with a gap of 0.1 it spans
      // clock.X + 0.063 to clock.X + 0.255, within 0.027 vertically of the clock.
      var gap = clock.X - day.X;
      // Because the gap is at least 0.025, the window starts right of the clock, so the clock
      // itself and the day label never count as badges.
      var badges = marks.Where(m => m.Scene == clock.Scene && m.Canvas == clock.Canvas &&
        m.X > clock.X + 0.63f * gap && m.X < clock.X + 2.55f * gap && Math.Abs(m.Y - clock.Y) < 0.027f).ToList();
      var row = new Row(day, clock, badges);
      // Calibration is tied to object identities, so a recreated HUD (new ids) discards it.
      if (pair is not null && !SameHud(row, pair.Day, pair.Clock)) pair = null;
      if (closedSample is not null && !SameHud(row, closedSample.Day, closedSample.Clock)) closedSample = null;
      reason = "";
      return row;
    }
    catch (Exception ex) { reason = "park HUD unavailable: " + ex.GetBaseException().Message; return null; }
  }

  /// <summary>
  /// Scene, canvas and instance ids are compared rather than positions, so a moved layout keeps
  /// calibration but recreated objects do not.
  /// </summary>
  static bool SameHud(Row row, Mark day, Mark clock) => row.Day.Scene == day.Scene && row.Day.Canvas == day.Canvas &&
    row.Day.Id == day.Id && row.Clock.Id == clock.Id;
  static bool SameAsset(Mark a, Mark b) => a.Id == b.Id && a.Asset == b.Asset;

  /// <summary>
  /// Aspect is width over height, so only wide badges between 1.4:1 and 6:1 count as artwork and
  /// square icons are excluded.
  /// </summary>
  static bool IsArtwork(Mark m) => m.Asset.Length > 0 && m.Aspect is >= 1.4f and <= 6f;

  static string? NamedState(Row row)
  {
    var states = new HashSet<string>();
    foreach (var mark in row.Badges)
    {
      // Text is only lowercased, while artwork names also lose spaces, underscores and hyphens, so
      // "Park_Open" becomes "parkopen". Non-artwork images are skipped.
      var value = mark.Value.ToLowerInvariant();
      if (mark.Asset.Length > 0)
      {
        if (!IsArtwork(mark)) continue;
        value = value.Replace(" ", "", StringComparison.Ordinal)
          .Replace("_", "", StringComparison.Ordinal)
          .Replace("-", "", StringComparison.Ordinal);
      }
      if (value is "open" or "parkopen" or "parkstatusopen" or "signopen") states.Add("open");
      if (value is "closed" or "parkclosed" or "parkstatusclosed" or "signclosed") states.Add("closed");
    }
    // No recognized name gives null, one gives that state, and both give "ambiguous".
    return states.Count switch { 0 => null, 1 => states.First(), _ => "ambiguous" };
  }

  /// <summary>
  /// X and Y are in screen heights, with Y measured from the top; Asset is empty for text marks.
  /// </summary>
  internal readonly record struct Mark(int Scene, int Canvas, int Id, float X, float Y, float Aspect, string Value, string Asset = "");
  sealed record Row(Mark Day, Mark Clock, List<Mark> Badges);
  sealed record Pair(Mark Day, Mark Clock, Mark Closed, Mark Open);

  static class UnityHud
  {
    /// <summary>
    /// Removes rich-text tags before the text is matched.
    /// </summary>
    static readonly Regex Tags = new(@"<[^>]*>");
    /// <summary>
    /// Il2CppInterop is reached by reflection to turn managed types into native types and to cast
    /// native objects.
    /// </summary>
    static readonly MethodInfo ToNativeType = typeof(Il2CppInterop.Runtime.Il2CppType).GetMethod("From", new[] { typeof(Type) })!;
    static readonly MethodInfo TryCast = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("TryCast")!;
    static readonly (string Type, string Assembly, string Kind)[] Graphics = {
      ("TMPro.TMP_Text", "Unity.TextMeshPro", "text"), ("UnityEngine.UI.Text", "UnityEngine.UI", "text"),
      ("UnityEngine.UI.Image", "UnityEngine.UI", "image"), ("UnityEngine.UI.RawImage", "UnityEngine.UI", "raw") };

    internal static List<Mark> Read()
    {
      var core = Assembly.Load("UnityEngine.CoreModule");
      // Both axes are divided by screen height, so on a 1920x1080 screen a point at x 540 gives X
      // 0.5.
      var screenHeight = (int)core.GetType("UnityEngine.Screen", true)!.GetProperty("height")!.GetValue(null)!;
      var find = core.GetType("UnityEngine.Object", true)!.GetMethods()
        .Single(m => m.Name == "FindObjectsOfType" && !m.IsGenericMethod && m.GetParameters().Length == 1);
      var selectable = Type.GetType("UnityEngine.UI.Selectable, UnityEngine.UI", true)!;
      // Used below to skip graphics that belong to buttons or other selectables.
      dynamic selectableType = ToNativeType.Invoke(null, new object[] { selectable })!;
      var marks = new List<Mark>();
      foreach (var graphic in Graphics)
      {
        var managed = Type.GetType(graphic.Type + ", " + graphic.Assembly, false);
        if (managed is null) continue;
        var nativeType = ToNativeType.Invoke(null, new object[] { managed })!;
        var cast = TryCast.MakeGenericMethod(managed);
        foreach (var found in (System.Collections.IEnumerable)find.Invoke(null, new[] { nativeType })!)
        {
          dynamic? item = cast.Invoke(found, null);
          if (item is null || !(bool)item.isActiveAndEnabled || (float)item.color.a <= 0.05f) continue;
          var canvas = item.canvas;
          if (canvas is null || !(bool)canvas.isActiveAndEnabled) continue;
          var root = canvas.rootCanvas;
          int renderMode = Convert.ToInt32(root.renderMode);
          // Unity render modes 0 (overlay) and 1 (camera) are kept, and world-space canvases are
          // skipped.
          if (renderMode > 1 || !(bool)root.isActiveAndEnabled) continue;
          var canvasRenderer = item.canvasRenderer;
          if ((bool)canvasRenderer.cull || (float)canvasRenderer.GetInheritedAlpha() <= 0.05f)
            continue;
          var rect = item.rectTransform;
          var bounds = rect.rect;
          var center = bounds.center;
          // For overlay canvases this transformed point is already in screen pixels; camera
          // canvases are projected below.
          dynamic world = rect.TransformPoint((float)center.x, (float)center.y, 0f);
          if (renderMode == 1)
          {
            var camera = root.worldCamera;
            if (camera is null || !(bool)camera.isActiveAndEnabled) continue;
            world = camera.WorldToScreenPoint(world);
            // A z of zero or less lies behind the camera.
            if ((float)world.z <= 0) continue;
          }
          var px = (float)world.x / screenHeight;
          var py = 1 - (float)world.y / screenHeight;
          // Only a top-left band is kept: up to 0.62 screen heights across and the top 15% of the
          // height.
          if (px is < 0 or > 0.62f || py is < 0 or > 0.15f) continue;
          if (item.GetComponentInParent(selectableType) != null) continue;
          string value = "", asset = "";
          if (graphic.Kind == "text")
            value = Tags.Replace((string?)item.text ?? "", "").Trim();
          else
          {
            dynamic? art = graphic.Kind == "image" ? item.overrideSprite : item.texture;
            if (art is null) continue;
            // An artwork's identity is its sprite or texture instance id; raw images add their UV
            // rect so that different regions of one texture stay distinct.
            asset = ((int)art.GetInstanceID()).ToString(CultureInfo.InvariantCulture);
            if (graphic.Kind == "raw")
            {
              var uv = item.uvRect;
              asset += FormattableString.Invariant($"/{(float)uv.x:R}/{(float)uv.y:R}/{(float)uv.width:R}/{(float)uv.height:R}");
            }
            value = (string?)art.name ?? "";
          }
          // Scene handle, root canvas id and graphic id give the identities that SameHud and
          // SameAsset compare.
          marks.Add(new Mark(
            (int)item.gameObject.scene.handle, (int)root.GetInstanceID(), (int)item.GetInstanceID(),
            px, py, (float)bounds.width / (float)bounds.height, value, asset));
        }
      }
      return marks;
    }
  }
}
