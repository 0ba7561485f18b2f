using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bririto.Addin.Model;

/// <summary>
/// Shared numeric label formatting used by the WPF editor and PowerPoint
/// renderer. The exponent is a scale only; hard-coded and data labels keep all
/// other formatting behaviour unchanged.
/// </summary>
public static class NumberLabelFormat
{
    /// <summary>No 10ⁿ scaling.</summary>
    public const int NoExponent = 0;

    /// <summary>
    /// Nineteen consecutive values starting at -6, giving the range -6 to 12 inclusive.
    /// </summary>
    static readonly int[] AllowedExponents =
        [.. Enumerable.Range(-6, 19)];

    /// <summary>The fixed scale options from -6 to 12.</summary>
    public static IReadOnlyList<int> Exponents => AllowedExponents;

    public static bool IsSupportedExponent(int exponent)
    {
        foreach (int allowed in AllowedExponents)
            if (allowed == exponent) return true;
        return false;
    }

    /// <summary>
    /// Unsupported exponents silently become no scaling rather than raising an error.
    /// </summary>
    public static int NormalizeExponent(int exponent) =>
        IsSupportedExponent(exponent) ? exponent : NoExponent;

    public static int ExponentIndex(int exponent)
    {
        int normalized = NormalizeExponent(exponent);
        for (int i = 0; i < AllowedExponents.Length; i++)
            if (AllowedExponents[i] == normalized) return i;
        // Unreachable for normalized input, because zero is always in the allowed list.
        return 0;
    }

    public static int ExponentAt(int index) =>
        index < 0 || index >= AllowedExponents.Length ? NoExponent : AllowedExponents[index];

    /// <summary>Stable UI label for a selected exponent.</summary>
    public static string ExponentDisplay(int exponent) =>
        "10^" + exponent.ToString(CultureInfo.InvariantCulture);

    /// <summary>Ordered UI labels matching <see cref="Exponents"/>.</summary>
    public static IReadOnlyList<string> ExponentDisplayList()
    {
        var values = new List<string>(AllowedExponents.Length);
        foreach (int exponent in AllowedExponents)
            values.Add(ExponentDisplay(exponent));
        return values;
    }

    /// <summary>
    /// Divides by the power of ten, e.g. 2,500,000 with exponent 6 becomes 2.5, and exponent -3
    /// turns 0.004 into 4.
    /// </summary>
    public static double Scale(double value, int exponent) =>
        NormalizeExponent(exponent) == 0
            ? value
            : value / Math.Pow(10, NormalizeExponent(exponent));

    public static string PrefixText(string? prefix) =>
        string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim();

    /// <summary>
    /// A custom suffix is preceded by a space; with no suffix, percent format still appends a bare
    /// "%".
    /// </summary>
    public static string UnitSuffix(string? suffix, ChartNumberFormat format) =>
        string.IsNullOrWhiteSpace(suffix)
            ? format == ChartNumberFormat.Percent ? "%" : string.Empty
            : " " + suffix.Trim();

    /// <summary>
    /// Formats the numeric part after applying decimal places and exponent.
    /// </summary>
    public static string Number(double value, int decimals, int exponent) =>
        Scale(value, exponent).ToString(
            "N" + ClampDecimals(decimals).ToString(CultureInfo.InvariantCulture),
            CultureInfo.CurrentCulture);

    public static string Compose(string? resolvedPrefix, double value, int decimals,
        int exponent, string? resolvedSuffix) =>
        (resolvedPrefix ?? string.Empty)
        + Number(value, decimals, exponent)
        + (resolvedSuffix ?? string.Empty);

    public static string Format(double value, int decimals, string? prefix,
        string? suffix, ChartNumberFormat format, int exponent) =>
        Compose(PrefixText(prefix), value, decimals, exponent, UnitSuffix(suffix, format));

    /// <summary>
    /// Keeps the decimal count between 0 and 15 so the "N" format string stays valid.
    /// </summary>
    static int ClampDecimals(int decimals) =>
        decimals < 0 ? 0 : Math.Min(decimals, 15);
}
