using Scopemate.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// Slope angle: with no tool, a first click places a start dot and a second an end dot, the
    /// line between them and its angle beside it. Clicking a measurement picks it up to move
    /// until the next click; with the eraser the click removes it.
    /// </summary>
    internal sealed class SlopeTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private UndoManager _undoManager;
        private readonly List<Tuple<Line, TextBlock, Ellipse, Ellipse>> _measures = new List<Tuple<Line, TextBlock, Ellipse, Ellipse>>();
        private readonly Line _previewLine = new Line();
        private readonly Vector[] _dragOffsets = new Vector[4];
        private Point _startPoint;
        private Ellipse _startMarker;
        private bool _isDrawing;
        private Tuple<Line, TextBlock, Ellipse, Ellipse> _selected;
        private bool _isMoving;
        private Point _moveFrom;

        /// <summary>Creates the slope tool for the canvas, reading colour, thickness and tool from the toolbar.</summary>
        internal SlopeTool(Canvas canvas, ScopeToolbar toolbar)
        {
            _canvas = canvas;
            _toolbar = toolbar;
        }

        /// <summary>Sets the undo manager that records new, moved and removed measurements.</summary>
        internal void SetUndoManager(UndoManager undoManager)
        {
            _undoManager = undoManager;
        }

        /// <summary>
        /// Canvas click in slope mode: with the eraser, drops a pending start dot; with no tool,
        /// drops a picked-up measurement, or else starts or finishes one.
        /// </summary>
        internal void HandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_toolbar.GetTool() == ToolEnum.Eraser)
            {
                CancelCurrentLine();
                return;
            }
            if (_toolbar.GetTool() != ToolEnum.None)
            {
                return;
            }
            if (_isMoving)
            {
                EndMove();
                return;
            }
            Point position = e.GetPosition(_canvas);
            if (!_isDrawing)
            {
                _startPoint = position;
                _startMarker = CreateMarker(position);
                _canvas.Children.Add(_startMarker);
                _isDrawing = true;
                return;
            }
            Finish(position);
        }

        /// <summary>Moves the preview line's free end to the point while a measurement is in progress.</summary>
        internal void UpdatePreview(Point point)
        {
            if (!_isDrawing)
            {
                return;
            }
            _previewLine.X1 = _startPoint.X;
            _previewLine.Y1 = _startPoint.Y;
            _previewLine.X2 = point.X;
            _previewLine.Y2 = point.Y;
            _previewLine.Stroke = RenderHelper.CreateBrush(_toolbar.GetColor());
            _previewLine.StrokeThickness = _toolbar.GetLineWidth();
            BringToFront(_previewLine);
        }

        /// <summary>True while a measurement is picked up and follows the mouse.</summary>
        internal bool IsLineSelected()
        {
            return _isMoving;
        }

        /// <summary>The picked-up measurement (line, angle text, start dot, end dot), or null.</summary>
        internal Tuple<Line, TextBlock, Ellipse, Ellipse> GetSelectedLine()
        {
            return _selected;
        }

        /// <summary>Moves the picked-up measurement with the mouse, keeping its parts' spacing.</summary>
        internal void MoveSelectedLine(Point point)
        {
            if (!_isMoving || _selected == null)
            {
                return;
            }
            Line line = _selected.Item1;
            double deltaX = point.X + _dragOffsets[0].X - line.X1;
            double deltaY = point.Y + _dragOffsets[0].Y - line.Y1;
            line.X1 += deltaX;
            line.Y1 += deltaY;
            line.X2 += deltaX;
            line.Y2 += deltaY;
            BringToFront(line);
            UIElement[] parts = { _selected.Item2, _selected.Item3, _selected.Item4 };
            for (int i = 1; i < 4; i++)
            {
                Canvas.SetLeft(parts[i - 1], point.X + _dragOffsets[i].X);
                Canvas.SetTop(parts[i - 1], point.Y + _dragOffsets[i].Y);
                BringToFront(parts[i - 1]);
            }
        }

        /// <summary>Removes the picked-up measurement as one undo step.</summary>
        internal void DeleteSelectedLine()
        {
            Tuple<Line, TextBlock, Ellipse, Ellipse> measure = _selected;
            _selected = null;
            _isMoving = false;
            if (measure == null)
            {
                return;
            }
            Erase(measure);
        }

        /// <summary>True while a measurement has its start dot but no end yet.</summary>
        internal bool IsDrawing()
        {
            return _isDrawing;
        }

        /// <summary>Drops the measurement in progress: its preview line and start dot.</summary>
        internal void CancelCurrentLine()
        {
            if (!_isDrawing)
            {
                return;
            }
            _canvas.Children.Remove(_previewLine);
            if (_startMarker != null)
            {
                _canvas.Children.Remove(_startMarker);
            }
            _isDrawing = false;
            Log.Information("Slope line cancelled");
        }

        /// <summary>Detaches the click handlers of every measurement and lets go of a picked-up one.</summary>
        internal void Detach()
        {
            foreach (Tuple<Line, TextBlock, Ellipse, Ellipse> measure in _measures)
            {
                measure.Item1.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
                measure.Item2.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
            }
            _selected = null;
            _isMoving = false;
        }

        /// <summary>Forgets every measurement and any measurement in progress.</summary>
        internal void Clear()
        {
            _measures.Clear();
            _startMarker = null;
            _isDrawing = false;
            _selected = null;
            _isMoving = false;
        }

        /// <summary>Places the end dot, the line and its angle label, and records the measurement for undo.</summary>
        private void Finish(Point endPoint)
        {
            Line line = new Line
            {
                X1 = _startPoint.X,
                Y1 = _startPoint.Y,
                X2 = endPoint.X,
                Y2 = endPoint.Y,
                Stroke = RenderHelper.CreateBrush(_toolbar.GetColor()),
                StrokeThickness = _toolbar.GetLineWidth()
            };
            TextBlock label = new TextBlock
            {
                Text = string.Format("{0:F1}°", Angle(_startPoint, endPoint)),
                Foreground = RenderHelper.CreateBrush(_toolbar.GetColor())
            };
            // When the line rises to the right, the label is shifted left by 48 so it sits beside
            // the line rather than on it.
            int offset = (line.X1 > line.X2) ^ (line.Y1 > line.Y2) ? 0 : 48;
            Canvas.SetTop(label, (line.Y1 + line.Y2) / 2);
            Canvas.SetLeft(label, (line.X1 + line.X2) / 2 - offset);
            _canvas.Children.Remove(_previewLine);
            _isDrawing = false;

            Tuple<Line, TextBlock, Ellipse, Ellipse> measure = Tuple.Create(line, label, _startMarker, CreateMarker(endPoint));
            Attach(measure);
            _undoManager?.RecordAction(() => Detach(measure), () => Attach(measure), ToolEnum.None);
            Log.Information("Slope angle {Angle} measured", label.Text);
        }

        /// <summary>
        /// Angle of the line from the horizontal in degrees, upward positive, between -90 and 90
        /// whichever end was placed first. For example (0,0) to (10,-10) gives 45.
        /// </summary>
        private static double Angle(Point start, Point end)
        {
            double degrees = Math.Atan2(start.Y - end.Y, end.X - start.X) * 180 / Math.PI;
            if (degrees > 90)
            {
                degrees -= 180;
            }
            else if (degrees <= -90)
            {
                degrees += 180;
            }
            return degrees;
        }

        private Ellipse CreateMarker(Point center)
        {
            Ellipse marker = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = RenderHelper.CreateBrush(_toolbar.GetColor())
            };
            Canvas.SetLeft(marker, center.X - 5);
            Canvas.SetTop(marker, center.Y - 5);
            return marker;
        }

        /// <summary>
        /// Click on a measurement's line or label: the eraser removes it; with no tool (or always
        /// for the label) the first click picks it up and the next drops it. Handled keeps the
        /// canvas from taking the click too.
        /// </summary>
        private void Measure_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Tuple<Line, TextBlock, Ellipse, Ellipse> measure = _measures.FirstOrDefault(m => m.Item1 == sender || m.Item2 == sender);
            e.Handled = true;
            if (measure == null)
            {
                return;
            }
            if (_toolbar.GetTool() == ToolEnum.Eraser)
            {
                if (measure == _selected)
                {
                    _selected = null;
                    _isMoving = false;
                }
                Erase(measure);
                return;
            }
            if (_toolbar.GetTool() != ToolEnum.None && sender is Line)
            {
                return;
            }
            if (_isMoving)
            {
                EndMove();
                return;
            }
            Point position = e.GetPosition(_canvas);
            _selected = measure;
            _isMoving = true;
            _moveFrom = new Point(measure.Item1.X1, measure.Item1.Y1);
            _dragOffsets[0] = new Vector(measure.Item1.X1 - position.X, measure.Item1.Y1 - position.Y);
            _dragOffsets[1] = new Vector(Canvas.GetLeft(measure.Item2) - position.X, Canvas.GetTop(measure.Item2) - position.Y);
            _dragOffsets[2] = new Vector(Canvas.GetLeft(measure.Item3) - position.X, Canvas.GetTop(measure.Item3) - position.Y);
            _dragOffsets[3] = new Vector(Canvas.GetLeft(measure.Item4) - position.X, Canvas.GetTop(measure.Item4) - position.Y);
        }

        /// <summary>Drops the picked-up measurement where it is and records the move for undo.</summary>
        private void EndMove()
        {
            Tuple<Line, TextBlock, Ellipse, Ellipse> measure = _selected;
            _selected = null;
            _isMoving = false;
            if (measure == null)
            {
                return;
            }
            double deltaX = measure.Item1.X1 - _moveFrom.X;
            double deltaY = measure.Item1.Y1 - _moveFrom.Y;
            if (deltaX != 0 || deltaY != 0)
            {
                _undoManager?.RecordAction(() => Shift(measure, -deltaX, -deltaY), () => Shift(measure, deltaX, deltaY), ToolEnum.None);
            }
        }

        private static void Shift(Tuple<Line, TextBlock, Ellipse, Ellipse> measure, double deltaX, double deltaY)
        {
            measure.Item1.X1 += deltaX;
            measure.Item1.Y1 += deltaY;
            measure.Item1.X2 += deltaX;
            measure.Item1.Y2 += deltaY;
            foreach (UIElement part in new UIElement[] { measure.Item2, measure.Item3, measure.Item4 })
            {
                Canvas.SetLeft(part, Canvas.GetLeft(part) + deltaX);
                Canvas.SetTop(part, Canvas.GetTop(part) + deltaY);
            }
        }

        private void Erase(Tuple<Line, TextBlock, Ellipse, Ellipse> measure)
        {
            Detach(measure);
            _undoManager?.RecordAction(() => Attach(measure), () => Detach(measure), ToolEnum.None);
            Log.Information("Slope angle measurement removed");
        }

        private void BringToFront(UIElement element)
        {
            _canvas.Children.Remove(element);
            _canvas.Children.Add(element);
        }

        private void Attach(Tuple<Line, TextBlock, Ellipse, Ellipse> measure)
        {
            foreach (UIElement part in new UIElement[] { measure.Item3, measure.Item4, measure.Item1, measure.Item2 })
            {
                if (!_canvas.Children.Contains(part))
                {
                    _canvas.Children.Add(part);
                }
            }
            if (!_measures.Contains(measure))
            {
                _measures.Add(measure);
            }
            // Removed first so the handlers are never attached twice after several redos.
            measure.Item1.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
            measure.Item1.MouseLeftButtonDown += Measure_MouseLeftButtonDown;
            measure.Item2.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
            measure.Item2.MouseLeftButtonDown += Measure_MouseLeftButtonDown;
        }

        private void Detach(Tuple<Line, TextBlock, Ellipse, Ellipse> measure)
        {
            measure.Item1.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
            measure.Item2.MouseLeftButtonDown -= Measure_MouseLeftButtonDown;
            foreach (UIElement part in new UIElement[] { measure.Item1, measure.Item2, measure.Item3, measure.Item4 })
            {
                _canvas.Children.Remove(part);
            }
            _measures.Remove(measure);
        }
    }
}
