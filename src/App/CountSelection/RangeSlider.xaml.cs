/*
 * A WPF user control for choosing a sub-range of 0 to 720 degrees by dragging two thumbs along a
 * track drawn on a canvas. Range is a two-way dependency property, and every layout step is
 * derived from it. A mouse press on a thumb captures the mouse and sets that thumb's drag flag, so
 * that moves turn the pointer position into a new ChartRange. A change to Range, whether from a
 * drag or from a binding, runs OnRangeChanged, which redraws and raises PropertyChanged.
 * UpdateVisuals also runs on a size change and from FitToGrid, so the drawing follows the
 * control's width.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScopemateShared.Models;

namespace App.CountSelection
{
    public sealed partial class RangeSlider : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The default range covers the whole 0 to 720 span. BindsTwoWayByDefault lets each drag
        /// write back to a bound source without Mode=TwoWay in XAML.
        /// </summary>
        public static readonly DependencyProperty RangeProperty =
            DependencyProperty.Register(nameof(Range), typeof(ChartRange), typeof(RangeSlider),
                new FrameworkPropertyMetadata(new ChartRange(0, 720), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRangeChanged));

        public ChartRange Range
        {
            get => (ChartRange)GetValue(RangeProperty);
            set => SetValue(RangeProperty, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These flags gate the move handler. A press sets one of them, and a button-up or a lost
        /// capture clears it.
        /// </summary>
        private bool _isDraggingStart = false;
        private bool _isDraggingEnd = false;

        public RangeSlider()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateVisuals();

            // Preview events reach this control's handlers before the thumbs' own handling, and
            // each handler marks the event as handled.
            startThumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
            endThumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;

            startThumb.PreviewMouseMove += Thumb_PreviewMouseMove;
            endThumb.PreviewMouseMove += Thumb_PreviewMouseMove;

            startThumb.PreviewMouseLeftButtonUp += Thumb_PreviewMouseLeftButtonUp;
            endThumb.PreviewMouseLeftButtonUp += Thumb_PreviewMouseLeftButtonUp;

            // A drag whose capture is lost (another window took the mouse) ends as a button-up would.
            startThumb.LostMouseCapture += (s, e) => { _isDraggingStart = false; Mouse.OverrideCursor = null; };
            endThumb.LostMouseCapture += (s, e) => { _isDraggingEnd = false; Mouse.OverrideCursor = null; };
        }

        private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == startThumb)
            {
                _isDraggingStart = true;
                Mouse.OverrideCursor = Cursors.SizeWE;
                // Capturing the mouse keeps move and button-up events coming to the thumb after
                // the pointer leaves it.
                startThumb.CaptureMouse();
            }
            else if (sender == endThumb)
            {
                _isDraggingEnd = true;
                Mouse.OverrideCursor = Cursors.SizeWE;
                endThumb.CaptureMouse();
            }
            e.Handled = true;
        }

        private void Thumb_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingStart && !_isDraggingEnd)
                return;

            var pos = e.GetPosition(rangeCanvas);
            double totalWidth = rangeCanvas.ActualWidth;
            double thumbWidth = startThumb.Width;
            double thumbRadius = thumbWidth / 2.0;
            double trimmedWidth = totalWidth - thumbWidth;

            // Clamping to one thumb radius from each edge keeps the mapped value between 0 and 720
            // before the range rules are applied.
            double xClamped = Math.Max(thumbRadius, Math.Min(pos.X, totalWidth - thumbRadius));

            if (_isDraggingStart)
            {
                // Maps the clamped pointer onto 0–720 degrees, the inverse of UpdateVisuals. With a
                // 214-wide canvas and 14-wide thumb, trimmedWidth is 200 and the radius 7, so x =
                // 107 gives (100 / 200) × 720 = 360.
                double degreeStart = ((xClamped - thumbRadius) / trimmedWidth) * 720;
                // The start stays at least 0 and at least 1 below the end. With an end of 300, a
                // pointer mapping to 350 gives 299. The cast then truncates toward zero.
                degreeStart = Math.Max(0, Math.Min(degreeStart, Range.EndDegree - 1));
                Range = new ChartRange((int)degreeStart, Range.EndDegree);
            }
            else if (_isDraggingEnd)
            {
                double degreeEnd = ((xClamped - thumbRadius) / trimmedWidth) * 720;
                // The end stays at most 720 and at least 1 above the start. With a start of 100, a
                // pointer mapping to 40 gives 101.
                degreeEnd = Math.Min(720, Math.Max(degreeEnd, Range.StartDegree + 1));
                Range = new ChartRange(Range.StartDegree, (int)degreeEnd);
            }

            UpdateVisuals();
            // The sizing cursor is set again on each move while a drag is in progress.
            Mouse.OverrideCursor = Cursors.SizeWE;
            e.Handled = true;
        }

        /// <summary>
        /// Releases capture for whichever drag is active and restores the default cursor.
        /// </summary>
        private void Thumb_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingStart)
            {
                _isDraggingStart = false;
                startThumb.ReleaseMouseCapture();
            }
            if (_isDraggingEnd)
            {
                _isDraggingEnd = false;
                endThumb.ReleaseMouseCapture();
            }
            Mouse.OverrideCursor = null;
            e.Handled = true;
        }


        /// <summary>
        /// A dependency property callback must be static, so this one casts the owner and forwards
        /// to its instance method.
        /// </summary>
        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RangeSlider)d).OnRangeChanged();
        }

        private void OnRangeChanged()
        {
            UpdateVisuals();
            // Raising PropertyChanged lets listeners outside the binding system observe the new
            // range.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Range)));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Passing null lays out against this control's ActualWidth.
            UpdateVisuals(null);
        }

        public void FitToGrid(Grid parent)
        {
            // Returns silently if it is called before the canvas exists or with no parent.
            if (parent == null || rangeCanvas == null) return;

            double parentWidth = parent.ActualWidth;
            rangeCanvas.Width = parentWidth;
            rangeCanvas.Height = ActualHeight;

            // The parent's width is passed in, so the layout uses it instead of this control's
            // ActualWidth.
            UpdateVisuals(parentWidth); // recalc après layout
        }

        private void UpdateVisuals(double? parentWidth = null)
        {
            // A null canvas means the parts are not created yet, and there is nothing to lay out.
            if (rangeCanvas == null) return;

            double totalWidth = parentWidth ?? ActualWidth;
            double thumbWidth = startThumb.Width;
            double thumbHeight = startThumb.Height;
            double trackHeight = 6.0;
            // Centres the 6-high track vertically. thumbTop then centres the thumbs on the track's
            // midline.
            double trackTop = (ActualHeight - trackHeight) / 2.0;
            double thumbTop = trackTop + trackHeight / 2.0 - thumbHeight / 2.0;

            // Largeur de la barre = largeur totale du parent
            trackRectangle.Width = totalWidth;
            Canvas.SetLeft(trackRectangle, 0);
            Canvas.SetTop(trackRectangle, trackTop);

            // Calcul des positions des Thumbs
            double left = (Range.StartDegree / 720.0) * (totalWidth - thumbWidth) + (thumbWidth / 2.0);
            double right = (Range.EndDegree / 720.0) * (totalWidth - thumbWidth) + (thumbWidth / 2.0);

            // Barre bleue
            double highlightWidth = Math.Max(0, right - left);
            Canvas.SetLeft(selectedRangeBar, left);
            Canvas.SetTop(selectedRangeBar, trackTop);
            selectedRangeBar.Width = highlightWidth;

            // Thumbs are placed by their left edge, so half a thumb width is subtracted from each
            // centre.
            Canvas.SetLeft(startThumb, left - thumbWidth / 2.0);
            Canvas.SetTop(startThumb, thumbTop);
            Canvas.SetLeft(endThumb, right - thumbWidth / 2.0);
            Canvas.SetTop(endThumb, thumbTop);

            startLabel.Text = $"{Range.StartDegree}°";
            endLabel.Text = $"{Range.EndDegree}°";
            // Labels are centred on their thumbs using the labels' current measured widths, and
            // they sit 18 units above the thumbs.
            Canvas.SetLeft(startLabel, left - startLabel.ActualWidth / 2.0);
            Canvas.SetTop(startLabel, thumbTop - 18);
            Canvas.SetLeft(endLabel, right - endLabel.ActualWidth / 2.0);
            Canvas.SetTop(endLabel, thumbTop - 18);
        }


    }
}
