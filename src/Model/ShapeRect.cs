/*
 * An immutable rectangle whose right, bottom and centre values derive from left, top, width and
 * height; At and WithSize return new rectangles that change only position or only size.
 */
namespace Bririto.Addin.Model;

/// <summary>Axis-aligned rectangle in PowerPoint drawing points.</summary>
public readonly struct ShapeRect
{
    public ShapeRect(double left, double top, double width, double height)
    {
        Left = left; Top = top; Width = width; Height = height;
    }

    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }

    public double Right => Left + Width;
    public double Bottom => Top + Height;
    /// <summary>
    /// Left 10 and Width 40 give Right 50 and CenterX 30.
    /// </summary>
    public double CenterX => Left + Width / 2.0;
    public double CenterY => Top + Height / 2.0;
    public ShapeRect At(double left, double top) => new(left, top, Width, Height);
    public ShapeRect WithSize(double width, double height) => new(Left, Top, width, height);
}
