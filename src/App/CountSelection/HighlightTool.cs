using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace App.CountSelection
{
    /// <summary>
    /// Highlight marks on the canvas. Nothing in this version switches the tool on; the main
    /// window only clears it with the rest of the canvas.
    /// </summary>
    internal sealed class HighlightTool
    {
        private readonly Canvas _canvas;
        private readonly List<UIElement> _highlights = new List<UIElement>();

        /// <summary>Creates the highlight tool for the canvas.</summary>
        internal HighlightTool(Canvas canvas, ScopeToolbar toolbar)
        {
            _canvas = canvas;
        }

        /// <summary>Takes every highlight off the canvas and forgets them.</summary>
        internal void Clear()
        {
            foreach (UIElement highlight in _highlights)
            {
                _canvas.Children.Remove(highlight);
            }
            _highlights.Clear();
        }
    }
}
