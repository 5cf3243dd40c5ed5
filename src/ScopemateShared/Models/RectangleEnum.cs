namespace Scopemate.Models
{
    /// <summary>The edge or corner of a rectangle (or chart) grabbed for resizing; None when none is.</summary>
    public enum RectangleEnum
    {
        None,
        Top,
        TopLeft,
        TopRight,
        Bottom,
        BottomLeft,
        BottomRight,
        Left,
        Right
    }
}
