/*
 * Turns hex text into numbers and back, derives local calendar-day keys from Unix-millisecond
 * times, and stores field lists as JSON; empty or unreadable JSON yields an empty list or map
 * rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Blackbox.Core;

/// <summary>
/// Numbers as Windows writes them. An exit code is shown as 0xC0000005, not 3,221,225,477.
/// </summary>
public static class Codes
{
    public static string Hex(string text, int digits = 8)
    {
        // A null from Parse passes straight through, so unparseable text gives null rather than
        // "0x0".
        var n = Parse(text);
        // "c0000005" parses to 3221225477 and comes back as "0xC0000005"; digits only pads with
        // zeros and never cuts a longer value.
        return n == null ? null : "0x" + n.Value.ToString("X" + digits, CultureInfo.InvariantCulture);
    }

    public static ulong? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        // Text is always read as hex, even without the prefix, so "10" gives 16, and a sign or any
        // non-hex character gives null.
        return ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    public static string Day(long ts) => Fmt.Local(ts).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Packs the local date as year*10000 + month*100 + day, so month 3, day 7 ends in 0307 and the
    /// integers sort in date order.
    /// </summary>
    public static int DayInt(long ts) { var d = Fmt.Local(ts); return d.Year * 10000 + d.Month * 100 + d.Day; }
}

/// <summary>
/// Property lists stored as JSON. A list of pairs rather than a dictionary, because duplicate keys are ordinary.
/// </summary>
public static class Json
{
    public static string Pairs(List<string[]> fields) =>
        System.Text.Json.JsonSerializer.Serialize(fields);

    public static List<string[]> Pairs(string json)
    {
        if (string.IsNullOrEmpty(json)) return new List<string[]>();
        // A JSON literal null deserializes to null and is replaced by an empty list, like
        // malformed JSON.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<string[]>>(json) ?? new List<string[]>(); }
        catch { return new List<string[]>(); }
    }

    public static Dictionary<string, string> Map(string json)
    {
        if (string.IsNullOrEmpty(json)) return new Dictionary<string, string>();
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(); }
        catch { return new Dictionary<string, string>(); }
    }
}
