using Scopemate.Models;
using ScopemateShared.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// The in-cylinder guide marks: with no tool chosen, the first click sets the start line, the
    /// second the end line (with quarter lines between them), and later clicks add measure lines
    /// labelled with their place along the span in percent. Start, end and measure lines are
    /// dragged with the left button; the eraser removes measure lines. Changes are recorded for
    /// undo and reported through the change callback.
    /// </summary>
    internal sealed class GuideTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private readonly Line[] _quarterLines = new Line[3];
        private readonly List<Line> _measureLines = new List<Line>();
        private readonly List<TextBlock> _measureLabels = new List<TextBlock>();
        private readonly TextBlock _startLabel = new TextBlock { Text = "Start", FontSize = 24, IsHitTestVisible = false };
        private readonly TextBlock _endLabel = new TextBlock { Text = "End", FontSize = 24, IsHitTestVisible = false };
        private Line _startLine;
        private Line _endLine;
        private Line _dragLine;
        private double _dragFromX;
        private GuideState _dragBefore;
        private bool _changed;
        private Action _onChanged;
        private UndoManager _undoManager;

        /// <summary>Creates the guide tool for the canvas, taking colours and the chosen tool from the toolbar.</summary>
        internal GuideTool(Canvas canvas, ScopeToolbar toolbar)
        {
            _canvas = canvas;
            _toolbar = toolbar;
        }

        /// <summary>Sets the action run whenever the marks change (MainWindow refreshes the toolbar's chart button).</summary>
        internal void SetChangedCallback(Action onChanged)
        {
            _onChanged = onChanged;
        }

        /// <summary>Sets the undo history that guide changes are recorded in.</summary>
        internal void SetUndoManager(UndoManager undoManager)
        {
            _undoManager = undoManager;
        }

        /// <summary>Counts the marks placed: start line, end line and measure lines (2 or more once the span is set).</summary>
        internal int GetPointCount()
        {
            return (_startLine != null ? 1 : 0) + (_endLine != null ? 1 : 0) + _measureLines.Count;
        }

        /// <summary>Left click on the canvas: places the start line, then the end line, then a measure line.</summary>
        internal void HandleMouseDown(MouseButtonEventArgs e, Canvas canvas, ScopeToolbar toolbar)
        {
            Point position = e.GetPosition(canvas);
            if (_startLine == null)
            {
                // The start alone is a pending point: Escape, right-click or Ctrl+Z take it back,
                // so it is not an undo step of its own.
                AddStart(position.X);
                Log.Information("Guide start placed at {X}", position.X);
            }
            else if (_endLine == null)
            {
                GuideState before = Capture();
                AddEnd(position.X);
                Record(before);
                Log.Information("Guide end placed at {X}", position.X);
            }
            else
            {
                // Clicks near the start, end, middle or another measure line add nothing, so those
                // lines stay easy to grab.
                if (Math.Abs(position.X - _startLine.X1) <= 10 || Math.Abs(position.X - _endLine.X1) <= 10
                    || Math.Abs(position.X - _quarterLines[1].X1) <= 10 || _measureLines.Any(l => Math.Abs(l.X1 - position.X) < 10))
                {
                    return;
                }
                GuideState before = Capture();
                AddMeasure(position.X, position.Y);
                Record(before);
                Log.Information("Guide measure line placed at {X}", position.X);
            }
            Layout();
            _changed = true;
        }

        /// <summary>Mouse move: the line being dragged follows the mouse, kept on the canvas, and the quarters and labels follow it.</summary>
        internal void HandleMouseMove(MouseEventArgs e, Point position, Canvas canvas, ScopeToolbar toolbar)
        {
            if (_dragLine == null)
            {
                return;
            }
            SetX(_dragLine, Math.Max(0, Math.Min(canvas.ActualWidth, position.X)));
            Layout();
        }

        /// <summary>Removes every mark (the toolbar's reset button), as one undo step.</summary>
        internal void Reset()
        {
            GuideState before = Capture();
            RemoveAll();
            Record(before);
            Log.Information("Guide marks reset");
        }

        /// <summary>Unhooks the mouse handlers from the marks and lets go of a drag.</summary>
        internal void Detach()
        {
            foreach (Line line in Marks())
            {
                line.MouseLeftButtonDown -= Mark_MouseLeftButtonDown;
                line.MouseLeftButtonUp -= Mark_MouseLeftButtonUp;
            }
            _dragLine?.ReleaseMouseCapture();
        }

        /// <summary>Takes every mark, quarter line and label off the canvas.</summary>
        internal void ClearCanvas(Canvas canvas)
        {
            foreach (UIElement element in Marks().Concat<UIElement>(_quarterLines.Where(l => l != null)).Concat(_measureLabels))
            {
                canvas.Children.Remove(element);
            }
            canvas.Children.Remove(_startLabel);
            canvas.Children.Remove(_endLabel);
        }

        /// <summary>Forgets the start and end lines, the quarters and any drag, so the next click places a new start.</summary>
        internal void ResetState()
        {
            _startLine = null;
            _endLine = null;
            Array.Clear(_quarterLines, 0, _quarterLines.Length);
            _dragLine = null;
            _dragBefore = null;
            _changed = false;
        }

        /// <summary>Forgets the measure lines and their labels, then reports the changed count.</summary>
        internal void ClearPoints()
        {
            _measureLines.Clear();
            _measureLabels.Clear();
            _onChanged?.Invoke();
        }

        /// <summary>Left button up with no drag going on: reports a mark placed by this click.</summary>
        internal void HandleMouseUp()
        {
            if (!_changed)
            {
                return;
            }
            _changed = false;
            _onChanged?.Invoke();
        }

        /// <summary>Tells whether a line is being dragged.</summary>
        internal bool IsDragging()
        {
            return _dragLine != null;
        }

        /// <summary>Ends the drag with the line put back where it was grabbed.</summary>
        internal void CancelDrag()
        {
            if (_dragLine == null)
            {
                return;
            }
            Line line = _dragLine;
            _dragLine = null;
            _dragBefore = null;
            line.ReleaseMouseCapture();
            SetX(line, _dragFromX);
            Layout();
            Log.Information("Guide drag cancelled");
        }

        /// <summary>Tells whether a start line waits for its end line.</summary>
        internal bool HasPendingPoint()
        {
            return _startLine != null && _endLine == null;
        }

        /// <summary>Takes back the start line that waits for its end line.</summary>
        internal void RemovePendingPoint()
        {
            if (!HasPendingPoint())
            {
                return;
            }
            _startLine.MouseLeftButtonDown -= Mark_MouseLeftButtonDown;
            _startLine.MouseLeftButtonUp -= Mark_MouseLeftButtonUp;
            _canvas.Children.Remove(_startLine);
            _canvas.Children.Remove(_startLabel);
            _startLine = null;
            _changed = false;
            _onChanged?.Invoke();
            Log.Information("Pending guide start removed");
        }

        /// <summary>Grabs a mark for dragging, or with the eraser removes a measure line.</summary>
        private void Mark_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Line line = (Line)sender;
            ToolEnum tool = _toolbar.GetTool();
            if (tool == ToolEnum.Eraser && _measureLines.Contains(line))
            {
                GuideState before = Capture();
                RemoveMeasure(_measureLines.IndexOf(line));
                Record(before);
                _onChanged?.Invoke();
                e.Handled = true;
                return;
            }
            // With a drawing tool chosen the click is left to that tool.
            if (tool != ToolEnum.None || _dragLine != null)
            {
                return;
            }
            _dragBefore = Capture();
            _dragLine = line;
            _dragFromX = line.X1;
            // Capture keeps the drag going when the mouse leaves the thin line.
            line.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>Drops the dragged mark and records the move; the canvas then reports it through HandleMouseUp.</summary>
        private void Mark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragLine != sender)
            {
                return;
            }
            Line line = _dragLine;
            GuideState before = _dragBefore;
            _dragLine = null;
            _dragBefore = null;
            line.ReleaseMouseCapture();
            if (Math.Abs(line.X1 - _dragFromX) > 0.01)
            {
                Record(before);
                _changed = true;
                Log.Information("Guide line moved from {From} to {To}", _dragFromX, line.X1);
            }
        }

        /// <summary>Adds the start line and its label.</summary>
        private void AddStart(double x)
        {
            _startLine = AddMark(x, true);
            _startLabel.Foreground = RenderHelper.CreateBrush(_toolbar.GetColor());
            _canvas.Children.Add(_startLabel);
        }

        /// <summary>Adds the end line, its label and the three quarter lines.</summary>
        private void AddEnd(double x)
        {
            _endLine = AddMark(x, true);
            _endLabel.Foreground = RenderHelper.CreateBrush(_toolbar.GetColor());
            _canvas.Children.Add(_endLabel);
            for (int i = 0; i < _quarterLines.Length; i++)
            {
                _quarterLines[i] = NewLine(x, true);
                _quarterLines[i].IsHitTestVisible = false;
            }
        }

        /// <summary>Adds a measure line at x with its label at the given top.</summary>
        private void AddMeasure(double x, double labelTop)
        {
            _measureLines.Add(AddMark(x, false));
            TextBlock label = new TextBlock { FontSize = 20, IsHitTestVisible = false, Foreground = RenderHelper.CreateBrush(_toolbar.GetColor()) };
            Canvas.SetTop(label, labelTop);
            _measureLabels.Add(label);
            _canvas.Children.Add(label);
        }

        /// <summary>Removes the measure line at the index and its label.</summary>
        private void RemoveMeasure(int index)
        {
            Line line = _measureLines[index];
            line.MouseLeftButtonDown -= Mark_MouseLeftButtonDown;
            line.MouseLeftButtonUp -= Mark_MouseLeftButtonUp;
            _canvas.Children.Remove(line);
            _canvas.Children.Remove(_measureLabels[index]);
            _measureLines.RemoveAt(index);
            _measureLabels.RemoveAt(index);
        }

        /// <summary>Adds a vertical line that can be grabbed.</summary>
        private Line AddMark(double x, bool dashed)
        {
            Line line = NewLine(x, dashed);
            line.MouseLeftButtonDown += Mark_MouseLeftButtonDown;
            line.MouseLeftButtonUp += Mark_MouseLeftButtonUp;
            return line;
        }

        /// <summary>Adds a full-height vertical line at x in the toolbar colour.</summary>
        private Line NewLine(double x, bool dashed)
        {
            Line line = new Line
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = _canvas.ActualHeight,
                Stroke = RenderHelper.CreateBrush(_toolbar.GetColor()),
                StrokeThickness = 4
            };
            if (dashed)
            {
                line.StrokeDashArray = new DoubleCollection { 2, 2 };
            }
            _canvas.Children.Add(line);
            return line;
        }

        /// <summary>Puts the quarter lines and every label where the start, end and measure lines now are.</summary>
        private void Layout()
        {
            if (_startLine != null)
            {
                PlaceLabel(_startLabel, _startLine.X1, _canvas.ActualHeight / 2, true);
            }
            if (_startLine == null || _endLine == null)
            {
                return;
            }
            double start = _startLine.X1;
            double end = _endLine.X1;
            PlaceLabel(_endLabel, end, _canvas.ActualHeight / 2, false);
            for (int i = 0; i < _quarterLines.Length; i++)
            {
                SetX(_quarterLines[i], GuideMath.QuarterX(start, end, i + 1));
            }
            for (int i = 0; i < _measureLines.Count; i++)
            {
                double x = _measureLines[i].X1;
                TextBlock label = _measureLabels[i];
                label.Text = string.Format(CultureInfo.CurrentCulture, "{0:0.#} %", GuideMath.Percent(x, start, end));
                // Labels sit on the side of their line that faces the middle of the span.
                PlaceLabel(label, x, Canvas.GetTop(label), x > (start + end) / 2);
            }
        }

        /// <summary>Sets a label beside the line at x, on its left or right.</summary>
        private static void PlaceLabel(TextBlock label, double x, double top, bool leftOfLine)
        {
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, leftOfLine ? x - label.DesiredSize.Width - 5 : x + 5);
            Canvas.SetTop(label, top);
        }

        /// <summary>Moves a vertical line to x.</summary>
        private static void SetX(Line line, double x)
        {
            line.X1 = x;
            line.X2 = x;
        }

        /// <summary>The lines that can be grabbed: start, end and measure lines.</summary>
        private IEnumerable<Line> Marks()
        {
            return new[] { _startLine, _endLine }.Where(l => l != null).Concat(_measureLines).ToList();
        }

        /// <summary>Takes every mark off the canvas and forgets it.</summary>
        private void RemoveAll()
        {
            Detach();
            ClearCanvas(_canvas);
            ResetState();
            ClearPoints();
        }

        /// <summary>Notes the marks as they are now.</summary>
        private GuideState Capture()
        {
            return new GuideState
            {
                StartX = _startLine?.X1,
                EndX = _endLine?.X1,
                Measures = _measureLines.Select((l, i) => new Point(l.X1, Canvas.GetTop(_measureLabels[i]))).ToList()
            };
        }

        /// <summary>Records the change from the state before to the marks now as one undo step.</summary>
        private void Record(GuideState before)
        {
            GuideState after = Capture();
            _undoManager?.RecordAction(() => Restore(before), () => Restore(after), ToolEnum.None);
        }

        /// <summary>Rebuilds the marks of a noted state (for undo and redo).</summary>
        private void Restore(GuideState state)
        {
            RemoveAll();
            if (state.StartX.HasValue)
            {
                AddStart(state.StartX.Value);
            }
            if (state.EndX.HasValue)
            {
                AddEnd(state.EndX.Value);
            }
            foreach (Point measure in state.Measures)
            {
                AddMeasure(measure.X, measure.Y);
            }
            Layout();
            _onChanged?.Invoke();
        }

        /// <summary>The marks at one moment: start and end x, and each measure line's x with its label top.</summary>
        private sealed class GuideState
        {
            /// <summary>The start line's x, or null when there is none.</summary>
            public double? StartX { get; set; }

            /// <summary>The end line's x, or null when there is none.</summary>
            public double? EndX { get; set; }

            /// <summary>Each measure line as (x, label top).</summary>
            public List<Point> Measures { get; set; }
        }
    }
}
