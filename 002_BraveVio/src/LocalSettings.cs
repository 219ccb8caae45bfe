using System.Globalization;

namespace BraveVio;

/// <summary>
/// Read-only cache of the school settings (store.Data.Settings). Configure takes a copy after each
/// settings save, each online transaction and each sign-in, so the screens read the values that were
/// last persisted.
/// </summary>
internal static class LocalSettings
{
    private static Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);

    internal static void Configure(IDictionary<string, string> settings) =>
        Values = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or blank value gives the fallback, so an emptied setting behaves like an unset one.
    /// </summary>
    internal static string Get(string key, string fallback) =>
        Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>
    /// "true", "1" and "نعم" are true, as the settings form reads them; any other stored value is
    /// false, and only a missing or blank one gives the fallback.
    /// </summary>
    internal static bool Bool(string key, bool fallback)
    {
        var value = Get(key, "");
        if (value.Length == 0) return fallback;
        return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value is "1" or "نعم";
    }

    /// <summary>
    /// Parsed with the invariant culture, as the settings form validates numbers; text that does not
    /// parse gives the fallback.
    /// </summary>
    internal static decimal Number(string key, decimal fallback) =>
        decimal.TryParse(Get(key, ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : fallback;
}
