/*
 * Holds the mod's configuration with built-in defaults and builds it from key=value lines. Keys
 * are matched case-insensitively and values are trimmed; each value is validated by Set, and a
 * rejected entry keeps its default and produces a warning with its line number. After parsing, the
 * test and panic keys are forced to differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sydania.Waterpark;

public sealed class Settings
{
    public bool Enabled { get; private set; } = true;
    public Uri Url { get; private set; } = new("ws://localhost:21213/");
    public string GiftName { get; private set; } = "Rose";
    public float BoostMps { get; private set; } = 3f;
    public string TestKey { get; private set; } = "F8";
    public string PanicKey { get; private set; } = "F9";
    public string LogLevel { get; private set; } = "info";

    /// <summary>
    /// Parses simple `key=value` lines; comments are ignored and bad entries keep defaults.
    /// </summary>
    public static Settings Parse(IEnumerable<string> lines, Action<string> warning)
    {
        var settings = new Settings();
        var lineNumber = 0;
        foreach (var raw in lines)
        {
            lineNumber++;
            var line = raw.Trim();
            // Lines starting with # or ; are comments.
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            var split = line.IndexOf('=');
            // split <= 0 rejects lines without '=' or with an empty key; only the first '='
            // splits, so values may contain '='. A repeated key overrides earlier ones.
            if (split <= 0 || !settings.Set(line[..split].Trim().ToLowerInvariant(), line[(split + 1)..].Trim()))
                warning($"Ignored invalid config entry on line {lineNumber}.");
        }
        if (settings.TestKey == settings.PanicKey)
        {
            // Example: both F9 moves panic to F8; both F3 moves panic to F9.
            settings.PanicKey = settings.TestKey == "F9" ? "F8" : "F9";
            warning("Both keys were the same. Panic now uses " + settings.PanicKey + ".");
        }
        return settings;
    }

    private bool Set(string key, string value)
    {
        switch (key)
        {
            case "enabled": if (bool.TryParse(value, out var enabled)) { Enabled = enabled; return true; } break;
            // Must be an absolute ws or wss URL with a host and no fragment.
            case "websocket_url": if (Uri.TryCreate(value, UriKind.Absolute, out var url) && (url.Scheme == "ws" || url.Scheme == "wss") && url.Host.Length > 0 && url.Fragment.Length == 0) { Url = url; return true; } break;
            // Length 1 to 256 after trimming; Bridge compares it case-insensitively.
            case "gift_name": if (value.Length is > 0 and <= 256) { GiftName = value; return true; } break;
            // Range 0.25 to 3 inclusive, parsed with invariant culture, so "1,5" is rejected.
            case "boost_mps": if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) && speed >= .25f && speed <= 3f) { BoostMps = speed; return true; } break;
            // Stored uppercase so the same-key check after parsing ignores case.
            case "test_key": if (IsFunctionKey(value)) { TestKey = value.ToUpperInvariant(); return true; } break;
            case "panic_key": if (IsFunctionKey(value)) { PanicKey = value.ToUpperInvariant(); return true; } break;
            case "log_level":
                // Only debug or info, stored lowercase because Bridge and RollingLog compare it
                // exactly.
                if (value.Equals("debug", StringComparison.OrdinalIgnoreCase) || value.Equals("info", StringComparison.OrdinalIgnoreCase))
                {
                    LogLevel = value.ToLowerInvariant();
                    return true;
                }
                break;
        }
        return false;
    }

    private static bool IsFunctionKey(string value)
    {
        // Accepts F1 through F12 except F6, in any case.
        for (var index = 1; index <= 12; index++)
            if (index != 6 && string.Equals(value, "F" + index, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
