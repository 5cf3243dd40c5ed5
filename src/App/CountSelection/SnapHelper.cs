using Scopemate.Models;
using ScopemateShared.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>Finds the resize handle of a rectangle on the canvas.</summary>
    internal static class SnapHelper
    {
        /// <summary>Gets the edge or corner of the rectangle within tolerance DIP of the point (canvas coordinates), or None.</summary>
        internal static RectangleEnum GetHandleAt(Point position, Rectangle rectangle, int tolerance)
        {
            return RectangleHandles.Find(position.X, position.Y, Canvas.GetLeft(rectangle), Canvas.GetTop(rectangle),
                rectangle.ActualWidth, rectangle.ActualHeight, tolerance);
        }
    }
}
