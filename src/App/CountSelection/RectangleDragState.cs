using Scopemate.Models;
using System.Windows;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// The rectangle tool's state: the corners of the rectangle being drawn, its rubber-band
    /// preview, and the rectangle and handle being resized.
    /// </summary>
    internal sealed class RectangleDragState
    {
        private readonly Rectangle _preview = new Rectangle();
        private Point? _start;
        private Point? _end;
        private Rectangle _editing;
        private RectangleEnum _handle = RectangleEnum.None;

        /// <summary>Gets the first corner of the rectangle being drawn, or null before the first click.</summary>
        internal Point? GetStartPoint() => _start;

        /// <summary>Sets (or with null clears) the first corner.</summary>
        internal void SetStartPoint(Point? start) => _start = start;

        /// <summary>Gets the second corner, or null until the second click.</summary>
        internal Point? GetEndPoint() => _end;

        /// <summary>Sets (or with null clears) the second corner.</summary>
        internal void SetEndPoint(Point? end) => _end = end;

        /// <summary>Gets the rubber-band rectangle shown while the second corner follows the mouse.</summary>
        internal Rectangle GetPreviewRectangle() => _preview;

        /// <summary>Gets the rectangle selected for resizing, or null when none is.</summary>
        internal Rectangle GetEditingRectangle() => _editing;

        /// <summary>Sets (or with null clears) the rectangle selected for resizing.</summary>
        internal void SetEditingRectangle(Rectangle rectangle) => _editing = rectangle;

        /// <summary>Gets the edge or corner being dragged on the selected rectangle.</summary>
        internal RectangleEnum GetHandle() => _handle;

        /// <summary>Sets the edge or corner being dragged.</summary>
        internal void SetHandle(RectangleEnum handle) => _handle = handle;
    }
}
