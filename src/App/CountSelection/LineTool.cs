using Scopemate.Models;
using Serilog;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// Straight line by two clicks with a preview in between; a finished line is erased by
    /// clicking it with the eraser.
    /// </summary>
    internal sealed class LineTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private readonly UndoManager _undoManager;
        private readonly List<Line> _lines = new List<Line>();
        private readonly Line _previewLine = new Line();
        private Point? _startPoint;

        /// <summary>Creates the line tool for the canvas, reading colour and thickness from the toolbar.</summary>
        internal LineTool(Canvas canvas, ScopeToolbar toolbar, UndoManager undoManager)
        {
            _canvas = canvas;
            _toolbar = toolbar;
            _undoManager = undoManager;
        }

        /// <summary>The first click sets the start of a line, the second finishes it and records it for undo.</summary>
        internal void StartLine(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(_canvas);
            if (!_startPoint.HasValue)
            {
                _startPoint = position;
                // As for rectangles, these buttons are hidden while a line is in progress.
                _toolbar.EraserButton.Visibility = Visibility.Hidden;
                _toolbar.TextButton.Visibility = Visibility.Hidden;
                return;
            }

            Line line = new Line
            {
                X1 = _startPoint.Value.X,
                Y1 = _startPoint.Value.Y,
                X2 = position.X,
                Y2 = position.Y,
                Stroke = RenderHelper.CreateBrush(_toolbar.GetColor()),
                StrokeThickness = _toolbar.GetLineWidth()
            };
            _canvas.Children.Remove(_previewLine);
            Attach(line);
            _undoManager?.RecordAction(() => Detach(line), () => Attach(line), ToolEnum.Line);
            Log.Information("Line drawn from {Start} to {End}", _startPoint, position);
            EndDraft();
        }

        /// <summary>Moves the preview's free end to the point while a line is in progress.</summary>
        internal void UpdatePreview(Point point)
        {
            if (!_startPoint.HasValue)
            {
                return;
            }
            _previewLine.X1 = _startPoint.Value.X;
            _previewLine.Y1 = _startPoint.Value.Y;
            _previewLine.X2 = point.X;
            _previewLine.Y2 = point.Y;
            _previewLine.Stroke = RenderHelper.CreateBrush(_toolbar.GetColor());
            _previewLine.StrokeThickness = _toolbar.GetLineWidth();
            // Removed and added again so the preview stays on top.
            _canvas.Children.Remove(_previewLine);
            _canvas.Children.Add(_previewLine);
        }

        /// <summary>Detaches every line's click handler, forgets the lines and ends any line in progress.</summary>
        internal void Clear()
        {
            foreach (Line line in _lines)
            {
                line.MouseLeftButtonDown -= Line_MouseLeftButtonDown;
            }
            _lines.Clear();
            CancelPreview();
        }

        /// <summary>Drops the line in progress and its preview.</summary>
        internal void CancelPreview()
        {
            if (!_startPoint.HasValue)
            {
                return;
            }
            _canvas.Children.Remove(_previewLine);
            EndDraft();
        }

        private void EndDraft()
        {
            _startPoint = null;
            _toolbar.EraserButton.Visibility = Visibility.Visible;
            _toolbar.TextButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With the eraser, removes the clicked line as one undo step; Handled keeps the canvas
        /// from taking the click too.
        /// </summary>
        private void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_toolbar.GetTool() != ToolEnum.Eraser || !(sender is Line line))
            {
                return;
            }
            Detach(line);
            _undoManager?.RecordAction(() => Attach(line), () => Detach(line), ToolEnum.Line);
            Log.Information("Line erased");
            e.Handled = true;
        }

        private void Attach(Line line)
        {
            if (!_canvas.Children.Contains(line))
            {
                _canvas.Children.Add(line);
            }
            if (!_lines.Contains(line))
            {
                _lines.Add(line);
            }
            // Removed first so the handler is never attached twice after several redos.
            line.MouseLeftButtonDown -= Line_MouseLeftButtonDown;
            line.MouseLeftButtonDown += Line_MouseLeftButtonDown;
        }

        private void Detach(Line line)
        {
            line.MouseLeftButtonDown -= Line_MouseLeftButtonDown;
            _canvas.Children.Remove(line);
            _lines.Remove(line);
        }
    }
}
