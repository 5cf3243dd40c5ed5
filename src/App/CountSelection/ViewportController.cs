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
    /// The canvas guide lines: a right-click on the left 10 DIP lock strip adds a horizontal guide,
    /// one on the bottom strip a vertical guide; each has a handle that is dragged with the left
    /// button and removed with a right-click. Every guide added or grabbed is reported through the
    /// change action (MainWindow pins itself then).
    /// </summary>
    internal sealed class ViewportController
    {
        private readonly Canvas _canvas;
        private readonly Action _onChanged;
        private readonly List<Guide> _guides = new List<Guide>();
        private Guide _dragged;

        /// <summary>Creates the guide controller for the canvas; onChanged runs when a guide is added or grabbed.</summary>
        internal ViewportController(Canvas canvas, Action onChanged)
        {
            _canvas = canvas;
            _onChanged = onChanged;
        }

        /// <summary>Right button down: removes the guide whose handle was hit, or adds a guide when the click is on a lock strip.</summary>
        internal void HandleMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = (Canvas)sender;
            // Drawn rectangles are never turned into guides; only a guide handle reacts.
            if (e.OriginalSource is Rectangle clicked)
            {
                Guide existing = _guides.FirstOrDefault(g => g.Handle == clicked);
                if (existing != null)
                {
                    existing.Handle.MouseLeftButtonDown -= Handle_MouseLeftButtonDown;
                    canvas.Children.Remove(existing.Handle);
                    canvas.Children.Remove(existing.Line);
                    _guides.Remove(existing);
                    Log.Information("Guide removed");
                }
                return;
            }

            Point position = e.GetPosition(canvas);
            Guide guide = null;
            // In the corner where both strips meet, the guide is horizontal.
            if (position.X <= 10)
            {
                Rectangle handle = new Rectangle { Width = 10, Height = 20, Fill = Brushes.Red, Cursor = Cursors.SizeNS };
                Canvas.SetLeft(handle, 0);
                Canvas.SetTop(handle, position.Y - handle.Height / 2);
                double y = Canvas.GetTop(handle) + handle.Height / 2;
                Line line = new Line
                {
                    X1 = 0,
                    X2 = canvas.ActualWidth,
                    Y1 = y,
                    Y2 = y,
                    Stroke = Brushes.Red,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                };
                guide = new Guide { Line = line, Handle = handle, Horizontal = true };
            }
            else if (position.Y >= canvas.ActualHeight - 10)
            {
                Rectangle handle = new Rectangle { Width = 20, Height = 10, Fill = Brushes.Blue, Cursor = Cursors.SizeWE };
                Canvas.SetLeft(handle, position.X - handle.Width / 2);
                Canvas.SetTop(handle, canvas.ActualHeight - handle.Height);
                double x = Canvas.GetLeft(handle) + handle.Width / 2;
                Line line = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = 0,
                    Y2 = canvas.ActualHeight,
                    Stroke = Brushes.Blue,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                };
                guide = new Guide { Line = line, Handle = handle, Horizontal = false };
            }

            if (guide != null)
            {
                // The handle goes on after its line so it draws on top and stays clickable.
                canvas.Children.Add(guide.Line);
                canvas.Children.Add(guide.Handle);
                guide.Handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                _guides.Add(guide);
                _onChanged?.Invoke();
                Log.Information("Guide added, horizontal {Horizontal}", guide.Horizontal);
            }
        }

        /// <summary>Mouse move: moves the grabbed guide with the mouse, its handle kept inside the canvas.</summary>
        internal void HandleMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragged == null)
            {
                return;
            }
            Canvas canvas = (Canvas)sender;
            Point position = e.GetPosition(canvas);
            if (_dragged.Horizontal)
            {
                double top = Math.Max(0, Math.Min(canvas.ActualHeight - _dragged.Handle.Height, position.Y - _dragged.Offset.Y));
                Canvas.SetTop(_dragged.Handle, top);
                _dragged.Line.Y1 = _dragged.Line.Y2 = top + _dragged.Handle.Height / 2;
                return;
            }
            double left = Math.Max(0, Math.Min(canvas.ActualWidth - _dragged.Handle.Width, position.X - _dragged.Offset.X));
            Canvas.SetLeft(_dragged.Handle, left);
            _dragged.Line.X1 = _dragged.Line.X2 = left + _dragged.Handle.Width / 2;
        }

        /// <summary>Left button up: lets go of the grabbed guide.</summary>
        internal void HandleMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragged != null)
            {
                _dragged.Handle.ReleaseMouseCapture();
                _dragged = null;
            }
        }

        /// <summary>Forgets every guide and unhooks its handle; the canvas itself is emptied by its owner.</summary>
        internal void Clear()
        {
            foreach (Guide guide in _guides)
            {
                guide.Handle.MouseLeftButtonDown -= Handle_MouseLeftButtonDown;
            }
            _guides.Clear();
            _dragged = null;
        }

        /// <summary>Grabs a guide by its handle; the mouse is captured so the drag goes on outside the handle.</summary>
        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Guide guide = _guides.FirstOrDefault(g => g.Handle == sender);
            if (guide == null)
            {
                return;
            }
            Point position = e.GetPosition(_canvas);
            // The offset keeps the handle from jumping to the mouse.
            guide.Offset = new Point(position.X - Canvas.GetLeft(guide.Handle), position.Y - Canvas.GetTop(guide.Handle));
            _dragged = guide;
            guide.Handle.CaptureMouse();
            _onChanged?.Invoke();
        }

        /// <summary>One guide: its dashed line, its handle on the strip, and the grab offset.</summary>
        private sealed class Guide
        {
            /// <summary>The dashed line across the canvas.</summary>
            public Line Line { get; set; }

            /// <summary>The handle on the lock strip.</summary>
            public Rectangle Handle { get; set; }

            /// <summary>True for a guide from the left strip (a horizontal line).</summary>
            public bool Horizontal { get; set; }

            /// <summary>Where the handle was grabbed, relative to its top-left corner.</summary>
            public Point Offset { get; set; }
        }
    }
}
