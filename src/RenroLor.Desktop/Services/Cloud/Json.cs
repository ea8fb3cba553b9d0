namespace RenroLor.Desktop.Services.Cloud;

using System.Text.Json.Nodes;

/// <summary>Reading a JSON value that should be there but might not be.</summary>
internal static class Json
{
    /// <summary>The string under a key, the fallback when there isn't one there.</summary>
    public static string Text(JsonNode? n, string key, string fallback = "") =>
        n?[key] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : fallback;

    /// <summary>The string under a key, or null when there is none or it is empty.</summary>
    public static string? TextOrNull(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<string>(out string? s) && s.Length > 0 ? s : null;

    /// <summary>The flag under a key.</summary>
    public static bool Bool(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    /// <summary>The number under a key as a whole number, or the fallback.</summary>
    public static int Int(JsonNode? n, string key, int fallback = 0)
    {
        // A missing node, a missing key, or an object or array under the key all give the
        // fallback.
        if (n?[key] is not JsonValue v) return fallback;
        // A whole number is read directly. A fractional value such as 3.7 fails here and is
        // handled by the double read below.
        if (v.TryGetValue(out int i)) return i;
        // The cast drops the fraction toward zero, so 3.7 gives 3 and -2.5 gives -2. NaN and
        // infinities give the fallback.
        return v.TryGetValue(out double d) && double.IsFinite(d) ? (int)d : fallback;
    }

    /// <summary>Like Int, for numbers too large for an int.</summary>
    public static long Long(JsonNode? n, string key, long fallback = 0)
    {
        if (n?[key] is not JsonValue v) return fallback;
        // Same order as Int: an exact long first, then a finite double cut toward zero.
        if (v.TryGetValue(out long i)) return i;
        return v.TryGetValue(out double d) && double.IsFinite(d) ? (long)d : fallback;
    }

    /// <summary>The finite number under a key, or the fallback.</summary>
    public static double Double(JsonNode? n, string key, double fallback = 0) =>
        n?[key] is JsonValue v && v.TryGetValue<double>(out double d) && double.IsFinite(d) ? d : fallback;
}
