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
        internal Point? ane() => _start;

        /// <summary>Sets (or with null clears) the first corner.</summary>
        internal void anf(Point? start) => _start = start;

        /// <summary>Gets the second corner, or null until the second click.</summary>
        internal Point? ang() => _end;

        /// <summary>Sets (or with null clears) the second corner.</summary>
        internal void anh(Point? end) => _end = end;

        /// <summary>Gets the rubber-band rectangle shown while the second corner follows the mouse.</summary>
        internal Rectangle ani() => _preview;

        /// <summary>Gets the rectangle selected for resizing, or null when none is.</summary>
        internal Rectangle ank() => _editing;

        /// <summary>Sets (or with null clears) the rectangle selected for resizing.</summary>
        internal void anl(Rectangle rectangle) => _editing = rectangle;

        /// <summary>Gets the edge or corner being dragged on the selected rectangle.</summary>
        internal RectangleEnum anm() => _handle;

        /// <summary>Sets the edge or corner being dragged.</summary>
        internal void ann(RectangleEnum handle) => _handle = handle;
    }
}
