using Scopemate.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// Freehand pen: press, drag and release draws one stroke in the toolbar colour and
    /// thickness; the eraser removes strokes near the click.
    /// </summary>
    internal sealed class PenTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private readonly UndoManager _undoManager;
        private readonly List<Path> _strokes = new List<Path>();
        private Path _currentStroke;
        private Point _lastPoint;
        private bool _isDrawing;

        /// <summary>Creates the pen for the canvas, reading colour and thickness from the toolbar.</summary>
        internal PenTool(Canvas canvas, ScopeToolbar toolbar, UndoManager undoManager)
        {
            _canvas = canvas;
            _toolbar = toolbar;
            _undoManager = undoManager;
        }

        /// <summary>Starts a new stroke at the pressed point.</summary>
        internal void StartStroke(MouseButtonEventArgs e)
        {
            _isDrawing = true;
            _lastPoint = e.GetPosition(_canvas);
            _currentStroke = new Path
            {
                Stroke = RenderHelper.CreateBrush(_toolbar.GetColor()),
                StrokeThickness = _toolbar.GetLineWidth(),
                Data = new PathGeometry()
            };
            _canvas.Children.Add(_currentStroke);
            _strokes.Add(_currentStroke);
        }

        /// <summary>Extends the stroke being drawn to the point.</summary>
        internal void ContinueStroke(Point point)
        {
            if (_toolbar.GetTool() != ToolEnum.Pen || !_isDrawing || _currentStroke == null)
            {
                return;
            }
            // The button may have been released off the canvas, where no mouse-up ends the stroke.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                EndStroke();
                return;
            }
            if (_currentStroke.Data is PathGeometry geometry)
            {
                // The first move creates the figure at the pressed point; later moves add segments.
                PathFigure figure = geometry.Figures.FirstOrDefault();
                if (figure == null)
                {
                    figure = new PathFigure { StartPoint = _lastPoint };
                    geometry.Figures.Add(figure);
                }
                figure.Segments.Add(new LineSegment(point, true));
            }
            _currentStroke.StrokeThickness = _toolbar.GetLineWidth();
            _lastPoint = point;
        }

        /// <summary>Removes, as one undo step, every stroke with a segment end within 10 DIP of the point.</summary>
        internal void EraseAt(Point point)
        {
            // Only segment end points are tested, so the middle of a long straight segment is not hit.
            List<Path> erased = _strokes
                .Where(stroke => stroke.Data is PathGeometry geometry &&
                                 geometry.Figures.Any(figure =>
                                     figure.Segments.OfType<LineSegment>().Any(segment =>
                                         Math.Abs(segment.Point.X - point.X) < 10 &&
                                         Math.Abs(segment.Point.Y - point.Y) < 10)))
                .ToList();
            if (erased.Count == 0)
            {
                return;
            }
            erased.ForEach(Detach);
            _undoManager?.RecordAction(() => erased.ForEach(Attach), () => erased.ForEach(Detach), ToolEnum.Pen);
            Log.Information("Erased {Count} pen strokes", erased.Count);
        }

        /// <summary>Ends the stroke being drawn and records it for undo; a click without movement leaves nothing.</summary>
        internal void EndStroke()
        {
            Path stroke = _currentStroke;
            _isDrawing = false;
            _currentStroke = null;
            if (stroke == null)
            {
                return;
            }
            if (!(stroke.Data is PathGeometry geometry) || geometry.Figures.Count == 0)
            {
                Detach(stroke);
                return;
            }
            _undoManager?.RecordAction(() => Detach(stroke), () => Attach(stroke), ToolEnum.Pen);
        }

        /// <summary>Takes every stroke off the canvas and forgets them.</summary>
        internal void Clear()
        {
            foreach (Path stroke in _strokes)
            {
                _canvas.Children.Remove(stroke);
            }
            _strokes.Clear();
            _currentStroke = null;
            _isDrawing = false;
        }

        /// <summary>Drops the stroke being drawn.</summary>
        internal void CancelStroke()
        {
            if (_isDrawing && _currentStroke != null)
            {
                Detach(_currentStroke);
            }
            _currentStroke = null;
            _isDrawing = false;
        }

        private void Detach(Path stroke)
        {
            _canvas.Children.Remove(stroke);
            _strokes.Remove(stroke);
        }

        private void Attach(Path stroke)
        {
            if (!_canvas.Children.Contains(stroke))
            {
                _canvas.Children.Add(stroke);
            }
            if (!_strokes.Contains(stroke))
            {
                _strokes.Add(stroke);
            }
        }
    }
}
