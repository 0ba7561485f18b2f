/*
 * Two plain enums naming shape commands, one for moving and aligning, one for resizing.
 */
namespace Bririto.Addin.Model
{
    // The names are ribbon and sidebar tags and icon keys.
    public enum ShapePositionOperation
    {
        AlignLeft,
        AlignRight,
        AlignTop,
        AlignBottom,
        AlignCenter,
        AlignMiddle,
        DistributeHorizontal,
        DistributeVertical,
        DockLeft,
        DockRight,
        DockUp,
        DockDown,
        Swap
    }

    /// <summary>
    /// No member has a set value, so each is its position from zero: MatchWidth is 0 and FillDown
    /// is 10.
    /// </summary>
    public enum ShapeSizeOperation
    {
        MatchWidth,
        MatchHeight,
        MatchBoth,
        StretchLeft,
        StretchRight,
        StretchUp,
        StretchDown,
        FillLeft,
        FillRight,
        FillUp,
        FillDown
    }
}
