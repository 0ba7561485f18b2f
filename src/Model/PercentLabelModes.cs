using System;

namespace Bririto.Addin.Model;

/// <summary>
/// Explicit, stable label modes for stacked 100% charts. They are deliberately
/// independent of decimal places and of <see cref="ChartModel.ShowAsPercent"/>.
/// </summary>
public static class PercentLabelModes
{
    public const string Percent = "percent";
    public const string Value = "value";
    public const string Both = "both";

    public static readonly string[] Display =
    [
        "Percentage",
        "Actual number",
        "Actual number (%)",
    ];

    /// <summary>Maps the WPF index without relying upon enum persistence.</summary>
    public static string FromDisplayIndex(int index) => index switch
    {
        1 => Value,
        2 => Both,
        _ => Percent,
    };

    /// <summary>
    /// Matching ignores case, and null or unknown modes map to index 0, the percentage entry.
    /// </summary>
    public static int ToDisplayIndex(string mode) => Is(mode, Value) ? 1 : Is(mode, Both) ? 2 : 0;

    /// <summary>Defaults every absent or unexpected value to percentage mode.</summary>
    public static string Normalize(string mode) =>
        Is(mode, Value) ? Value : Is(mode, Both) ? Both : Percent;

    /// <summary>
    /// Null texts become empty, so Both with an empty percent still yields "value ()%"; percentText
    /// should be passed without its "%".
    /// </summary>
    public static string Format(string mode, string percentText, string valueText)
    {
        percentText ??= string.Empty;
        valueText ??= string.Empty;
        return Normalize(mode) switch
        {
            Value => valueText,
            Both => valueText + " (" + percentText + "%)",
            _ => percentText + "%",
        };
    }

    static bool Is(string? value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
