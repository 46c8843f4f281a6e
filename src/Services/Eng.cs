using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BBTT.Services;

/// <summary>
/// Engineering-notation formatting and prefix-tolerant parsing.
/// A healthcare student types "4.7k", "100n", "1M" — we must parse and display those naturally.
/// </summary>
public static partial class Eng
{
    // Prefix → multiplier, ordered largest-first.
    private static readonly (string P, double M)[] Prefixes =
    {
        ("T", 1e12), ("G", 1e9), ("M", 1e6), ("k", 1e3), ("", 1.0),
        ("m", 1e-3), ("µ", 1e-6), ("n", 1e-9), ("p", 1e-12)
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Format a base-unit value with an automatically chosen prefix, e.g. Format(75000, "W") = "75 kW".</summary>
    public static string Format(double value, string unit, int sig = 4)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return "—";
        // TrimEnd drops the trailing space when the unit is empty.
        if (value == 0) return $"0 {unit}".TrimEnd();
        double abs = Math.Abs(value);
        // Pick the largest prefix whose magnitude fits
        foreach (var (p, m) in Prefixes)
        {
            // The 0.9995 threshold moves values just under a prefix boundary up to the larger
            // prefix, e.g. 999.7 W gives 0.9997 kW. "p" accepts anything that gets this far, so
            // values below 1 p still show in p, e.g. 5e-14 F gives "0.05 pF".
            if (abs / m >= 0.9995 || p == "p")
            {
                return $"{Sig(value / m, sig)} {p}{unit}".TrimEnd();
            }
        }
        return $"{Sig(value, sig)} {unit}";
    }

    /// <summary>Display a base-unit value in a specific unit, e.g. FormatIn(2000, "kV", "V") = "2 kV".</summary>
    public static string FormatIn(double baseValue, string displayUnit, string baseUnit, int sig = 4)
    {
        double mult = PrefixMultiplier(displayUnit, baseUnit);
        return $"{Sig(baseValue / mult, sig)} {displayUnit}";
    }

    /// <summary>Significant-figure rounding + culture-invariant string.</summary>
    public static string Sig(double v, int sig = 4)
    {
        if (v == 0) return "0";
        // Decimals needed for sig figures, e.g. 4.7 with sig 4 gives floor(log10) 0 and 3
        // decimals.
        int exp = sig - 1 - (int)Math.Floor(Math.Log10(Math.Abs(v)));
        // Never negative, so large values are not rounded to tens: 123456 stays "123,456". At most
        // 10 decimals, matching the ten '#' places in the format.
        exp = Math.Clamp(exp, 0, 10);
        double rounded = Math.Round(v, exp);
        return rounded.ToString("#,0.##########", Inv);
    }

    /// <summary>Multiplier of a display unit relative to its base unit, e.g. ("kV", "V") = 1000. Unknown prefixes give 1.</summary>
    public static double PrefixMultiplier(string displayUnit, string baseUnit)
    {
        // Display unit may be just the prefix letter matching the same prefix family: "k" alone → k, "kV" → k
        if (string.IsNullOrEmpty(displayUnit) || displayUnit == baseUnit) return 1.0;
        // A display unit that does not end in the base unit is read whole as a prefix, so ("k",
        // "V") gives 1000.
        string prefix = displayUnit.EndsWith(baseUnit, StringComparison.Ordinal)
            ? displayUnit[..^baseUnit.Length]
            : displayUnit;
        return PrefixValue(prefix) ?? 1.0;
    }

    private static double? PrefixValue(string p) => p switch
    {
        "" => 1.0,
        "T" => 1e12, "G" => 1e9, "meg" or "Meg" or "MEG" or "M" => 1e6,
        "K" or "k" => 1e3, "m" => 1e-3, "u" or "µ" or "μ" => 1e-6,
        "n" => 1e-9, "p" => 1e-12,
        _ => null
    };

    [GeneratedRegex(@"^([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(.*)$")]
    private static partial Regex NumberRegex();

    /// <summary>
    /// Parse a student's answer: "330", "330µ", "0.33m", "4.7k", "100n", "1meg", "2KHz".
    /// Accepts SPICE-style "k"/"K"/"meg". Strips a known unit alias of the base unit.
    /// </summary>
    public static bool TryParse(string text, string baseUnit, string? displayUnit, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Commas are read only as grouping, so "1,000" is 1000 and "4,7" is 47.
        string t = text.Trim().Replace(",", "").Replace(" ", "");
        var m = NumberRegex().Match(t);
        if (!m.Success) return false;
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out double num)) return false;
        string suffix = m.Groups[2].Value;
        if (suffix.Length == 0)
        {
            // A bare number is taken in the display unit, e.g. "4.7" with "kΩ" gives 4700.
            value = num * PrefixMultiplier(displayUnit ?? baseUnit, baseUnit);
            return true;
        }
        // Strip unit alias if present (e.g. "4700ohms", "4.7kOhm", "330R")
        string useSuffix = suffix;
        if (!string.IsNullOrEmpty(baseUnit) && UnitAliases.TryGetValue(baseUnit, out string[]? aliases))
        {
            // Only the first matching alias is stripped. Longer aliases come before their own
            // endings, e.g. "seconds" before "s"; otherwise "5seconds" would leave "second" and
            // fail.
            foreach (string alias in aliases)
            {
                // 'R' (for ohms) is only stripped when it stands alone.
                if (!suffix.EndsWith(alias, StringComparison.Ordinal)) continue;
                if (alias == "R" && suffix.Length > 1) continue;
                useSuffix = suffix[..^alias.Length];
                break;
            }
        }
        else if (!string.IsNullOrEmpty(baseUnit) && suffix.EndsWith(baseUnit, StringComparison.Ordinal))
        {
            useSuffix = suffix[..^baseUnit.Length];
        }
        double? mult = PrefixValue(useSuffix);
        if (mult is null) return false;
        value = num * mult.Value;
        return true;
    }

    // Common unit aliases per quantity — lets students type "4.7kOhms", "1kW", "5V".
    private static readonly Dictionary<string, string[]> UnitAliases = new()
    {
        ["Ω"] = new[] { "Ω", "Ω", "ohms", "ohm", "Ohms", "Ohm", "R" },
        ["A"] = new[] { "amps", "amp", "A" },
        ["V"] = new[] { "volts", "volt", "Vdc", "VDC", "Vac", "VAC", "Vrms", "Vpp", "V" },
        ["W"] = new[] { "watts", "watt", "W" },
        ["Hz"] = new[] { "hertz", "Hz", "hz" },
        ["F"] = new[] { "farads", "farad", "F" },
        ["H"] = new[] { "henries", "henry", "H" },
        ["s"] = new[] { "seconds", "second", "sec", "s" },
        ["dB"] = new[] { "dB" },
        ["%"] = new[] { "%" },
        ["J"] = new[] { "joules", "J" },
        ["Wh"] = new[] { "Wh" },
        ["Ah"] = new[] { "Ah" }
    };

    /// <summary>Parse allowing any trailing unit with a known prefix (quantity unknown).</summary>
    public static bool TryParseAny(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim().Replace(",", "").Replace(" ", "");
        var m = NumberRegex().Match(t);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out double num)) return false;
        string suffix = m.Groups[2].Value;
        // Strip ANY known unit alias so any-quantity parsing is robust.
        string build = suffix;
        // Longer aliases come first, so "volts" and "Wh" are stripped whole, not only "s" or "h".
        foreach (string alias in UnitAliases.Values.SelectMany(a => a).OrderByDescending(a => a.Length))
        {
            if (build.EndsWith(alias, StringComparison.Ordinal) && build.Length >= alias.Length)
            { build = build[..^alias.Length]; break; }
        }
        double? mult = PrefixValue(build);
        if (mult is null) return false;
        value = num * mult.Value;
        return true;
    }

    /// <summary>Exact-ish comparison with tolerance for student answers.</summary>
    public static bool Matches(double given, double correct, double tolerance)
    {
        // Tolerance is relative to the correct value, e.g. 4700 at 0.05 accepts ±235. The 1e-12
        // floor keeps a correct value of zero matchable.
        double denom = Math.Max(Math.Abs(correct) * tolerance, 1e-12);
        return Math.Abs(given - correct) <= denom;
    }
}
