namespace Scopemate.Models
{
    /// <summary>The drawing tool chosen on the toolbar; None means no tool.</summary>
    public enum ToolEnum
    {
        None,
        Crosshair,
        Pen,
        Text,
        Rectangle,
        Line,
        Arrow,
        Eraser
    }
}
