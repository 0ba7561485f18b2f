namespace Bririto.Addin.Model;

/// <summary>
/// Applies the chart editor's existing group fill-down rule to scatter rows.
/// A blank raw Group cell continues with the previous resolved Group value.
/// </summary>
public static class ScatterGroupFillDown
{
    /// <summary>
    /// Only null or empty text fills down; whitespace-only text counts as a new group.
    /// </summary>
    public static string NextGroup(string rawCellText, string previousResolved) =>
        string.IsNullOrEmpty(rawCellText) ? previousResolved : rawCellText;
}
