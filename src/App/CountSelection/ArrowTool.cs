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
    /// Arrow by two clicks (tail, then head) with a preview in between; the eraser removes arrows
    /// whose tail or head is near the click.
    /// </summary>
    internal sealed class ArrowTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private readonly UndoManager _undoManager;
        private readonly List<(Path Arrow, Point Tail, Point Head)> _arrows = new List<(Path Arrow, Point Tail, Point Head)>();
        private readonly Path _preview = new Path();
        private Point? _tail;

        /// <summary>Creates the arrow tool for the canvas, reading colour and thickness from the toolbar.</summary>
        internal ArrowTool(Canvas canvas, ScopeToolbar toolbar, UndoManager undoManager)
        {
            _canvas = canvas;
            _toolbar = toolbar;
            _undoManager = undoManager;
        }

        /// <summary>The first click sets the tail, the second sets the head, draws the arrow and records it for undo.</summary>
        internal void StartArrow(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(_canvas);
            if (!_tail.HasValue)
            {
                _tail = position;
                // As for lines, these buttons are hidden while an arrow is in progress.
                _toolbar.EraserButton.Visibility = Visibility.Hidden;
                _toolbar.TextButton.Visibility = Visibility.Hidden;
                return;
            }

            Path path = new Path();
            BuildArrow(path, _tail.Value, position);
            (Path Arrow, Point Tail, Point Head) arrow = (path, _tail.Value, position);
            _canvas.Children.Remove(_preview);
            Attach(arrow);
            _undoManager?.RecordAction(() => Detach(arrow), () => Attach(arrow), ToolEnum.Arrow);
            Log.Information("Arrow drawn from {Tail} to {Head}", _tail, position);
            EndDraft();
        }

        /// <summary>Moves the preview's head to the point while an arrow is in progress.</summary>
        internal void UpdatePreview(Point point)
        {
            if (!_tail.HasValue)
            {
                return;
            }
            BuildArrow(_preview, _tail.Value, point);
            // Removed and added again so the preview stays on top.
            _canvas.Children.Remove(_preview);
            _canvas.Children.Add(_preview);
        }

        /// <summary>Removes, as one undo step, every arrow whose tail or head is within 10 DIP of the point.</summary>
        internal void EraseAt(Point point)
        {
            List<(Path Arrow, Point Tail, Point Head)> erased = _arrows
                .Where(arrow => IsNear(arrow.Tail, point) || IsNear(arrow.Head, point))
                .ToList();
            if (erased.Count == 0)
            {
                return;
            }
            erased.ForEach(Detach);
            _undoManager?.RecordAction(() => erased.ForEach(Attach), () => erased.ForEach(Detach), ToolEnum.Arrow);
            Log.Information("Erased {Count} arrows", erased.Count);
        }

        /// <summary>Takes every arrow off the canvas, forgets them and ends any arrow in progress.</summary>
        internal void Clear()
        {
            foreach ((Path Arrow, Point Tail, Point Head) arrow in _arrows)
            {
                _canvas.Children.Remove(arrow.Arrow);
            }
            _arrows.Clear();
            CancelPreview();
        }

        /// <summary>Drops the arrow in progress and its preview.</summary>
        internal void CancelPreview()
        {
            if (!_tail.HasValue)
            {
                return;
            }
            _canvas.Children.Remove(_preview);
            EndDraft();
        }

        private void EndDraft()
        {
            _tail = null;
            _toolbar.EraserButton.Visibility = Visibility.Visible;
            _toolbar.TextButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Gives the path a shaft from tail to head and two barbs at the head, 25 degrees either
        /// side of the shaft, in the toolbar colour and thickness.
        /// </summary>
        private void BuildArrow(Path path, Point tail, Point head)
        {
            double thickness = _toolbar.GetLineWidth();
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(new PathFigure(tail, new[] { new LineSegment(head, true) }, false));
            Vector back = tail - head;
            if (back.Length > 0)
            {
                back.Normalize();
                back *= 10 + 2 * thickness;
                Matrix rotation = Matrix.Identity;
                rotation.Rotate(25);
                Point wingOne = head + back * rotation;
                rotation.Rotate(-50);
                Point wingTwo = head + back * rotation;
                geometry.Figures.Add(new PathFigure(wingOne, new[] { new LineSegment(head, true), new LineSegment(wingTwo, true) }, false));
            }
            path.Data = geometry;
            path.Stroke = RenderHelper.CreateBrush(_toolbar.GetColor());
            path.StrokeThickness = thickness;
            path.StrokeLineJoin = PenLineJoin.Round;
        }

        private static bool IsNear(Point a, Point b)
        {
            return Math.Abs(a.X - b.X) < 10 && Math.Abs(a.Y - b.Y) < 10;
        }

        private void Attach((Path Arrow, Point Tail, Point Head) arrow)
        {
            if (!_canvas.Children.Contains(arrow.Arrow))
            {
                _canvas.Children.Add(arrow.Arrow);
            }
            if (!_arrows.Contains(arrow))
            {
                _arrows.Add(arrow);
            }
        }

        private void Detach((Path Arrow, Point Tail, Point Head) arrow)
        {
            _canvas.Children.Remove(arrow.Arrow);
            _arrows.Remove(arrow);
        }
    }
}
