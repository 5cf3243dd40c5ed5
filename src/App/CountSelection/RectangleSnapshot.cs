using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// The place, size and stroke of a rectangle at one moment, so an undo step can bring them
    /// back.
    /// </summary>
    internal sealed class RectangleSnapshot
    {
        private double _left;
        private double _top;
        private double _width;
        private double _height;
        private Brush _stroke;
        private double _strokeThickness;

        /// <summary>Captures the rectangle's current place, size, stroke brush and thickness.</summary>
        internal static RectangleSnapshot Capture(Rectangle rectangle)
        {
            return new RectangleSnapshot
            {
                _left = Canvas.GetLeft(rectangle),
                _top = Canvas.GetTop(rectangle),
                _width = rectangle.Width,
                _height = rectangle.Height,
                _stroke = rectangle.Stroke,
                _strokeThickness = rectangle.StrokeThickness
            };
        }

        /// <summary>Gives the rectangle back the captured place, size and stroke.</summary>
        internal void Restore(Rectangle rectangle)
        {
            Canvas.SetLeft(rectangle, _left);
            Canvas.SetTop(rectangle, _top);
            rectangle.Width = _width;
            rectangle.Height = _height;
            rectangle.Stroke = _stroke;
            rectangle.StrokeThickness = _strokeThickness;
        }
    }
}
