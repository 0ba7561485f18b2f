/*
 * Plain kinds for datasheet edits: what a delete removes and how a paste lands.
 */
namespace Bririto.Addin.Model
{
    public enum DatasheetDeleteKind
    {
        Category,
        Series,
        None
    }

    public enum DatasheetPasteMode
    {
        Nothing,
        SingleCell,
        Anchored,
        ReplaceTable
    }
}
