/*
 * A WPF user control that draws one row per cylinder on a 720 degree scale and can be moved and
 * resized on its parent Canvas. Each row shows that cylinder's combustion events as coloured,
 * lettered rectangles, plus vertical marker lines at the configured stroke angles, limited to a
 * window that FiringMath.GetWindow derives from the selected toggle, the cylinder count and
 * WindowRange. Configure and OnLoaded both go through Refresh, which prepares FiringMath, rebuilds
 * the cylinder toggle table, redraws the chart and then shows either the toggle table or the range
 * slider. The range slider writes WindowRange through its property changes, and each accepted
 * range change redraws the chart and is passed to handlers added through AddRangeChangedHandler.
 * DrawChartData clears chartCanvas and rebuilds all shapes from the fields, so no drawn shape is
 * kept between redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Serilog;
using ScopemateShared.Models;

namespace App.CountSelection
{
    internal sealed partial class FiringOrderControl : UserControl
    {
        /// <summary>
        /// True between a left-button press away from the border and its release; while it is set,
        /// OnMouseMove moves the control instead of resizing it.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// True between a press inside the 10 px border and the release; _resizeDirection records
        /// which edge or corner follows the mouse.
        /// </summary>
        private bool _isResizing = false;
        /// <summary>
        /// Last mouse position in the parent's coordinates. The drag and resize handlers replace it
        /// after each move, so each move applies only the distance since the previous event.
        /// </summary>
        private Point _dragStart;
        private ResizeEdge _resizeDirection;
        /// <summary>
        /// Set only by the resize-bar handlers and kept apart from _isResizing, so a bar drag and a
        /// border drag are tracked separately; _lastMousePosition is the bar's counterpart of
        /// _dragStart.
        /// </summary>
        private bool _isResizingFromBar = false;
        private Point _lastMousePosition;
        /// <summary>
        /// Height in px of the bottom row that holds either the cylinder toggle table or the range
        /// slider; both the row-height formula and the divider-height formula subtract it.
        /// </summary>
        private const double SELECTION_OVERLAY_HEIGHT = 32.0;

        /// <summary>
        /// Number of chart rows and of toggle buttons; zero or less makes DrawChartData draw
        /// nothing.
        /// </summary>
        private int _cylinderCount = 4;
        public int[] FiringOrder { get; set; } = new int[] { 1, 3, 4, 2 };
        private int _rotationOffset = 1;
        private bool _useFullLabels = false;
        private bool _showTable = false;
        /// <summary>
        /// Has no initializer, so it is 0 (first toggle checked) until Configure sets it to -1 for
        /// no selection; FiringMath.GetWindow also receives it.
        /// </summary>
        private int _selectedIndex;

        /// <summary>
        /// These Set methods only store their value and draw nothing, unlike the angle setters
        /// below; Configure and UpdateVisibility are the paths that redraw after such a change.
        /// </summary>
        public int GetCylinderCount() => _cylinderCount;
        public void SetCylinderCount(int value) => _cylinderCount = value;
        public int GetRotationOffset() => _rotationOffset;
        public void SetRotationOffset(int value) => _rotationOffset = value;
        public bool GetUseFullLabels() => _useFullLabels;
        public void SetUseFullLabels(bool value) => _useFullLabels = value;
        public bool GetShowTable() => _showTable;
        public void SetShowTable(bool value) => _showTable = value;
        public int GetSelectedIndex() => _selectedIndex;
        public void SetSelectedIndex(int value) => _selectedIndex = value;

        /// <summary>
        /// The default window covers the whole 0 to 720 degree scale.
        /// </summary>
        private ChartRange _range = new ChartRange(0, 720);
        public ChartRange WindowRange
        {
            get => _range;
            set
            {
                // Compared with ReferenceEquals, not by value: assigning the object already stored
                // does nothing, and any other object causes a redraw and the range-changed
                // notification.
                if (!ReferenceEquals(_range, value))
                {
                    _range = value;
                    OnWindowRangeChanged();
                }
            }
        }
        /// <summary>
        /// Each angle setter redraws at once; an angle of zero hides that stroke's marker lines in
        /// DrawStrokeMarkers.
        /// </summary>
        public int GetIntakeAngle() => _intakeAngle;
        public void SetIntakeAngle(int value) { _intakeAngle = value; DrawChartData(); }
        public int GetCompressionAngle() => _compressionAngle;
        public void SetCompressionAngle(int value) { _compressionAngle = value; DrawChartData(); }
        public int GetPowerAngle() => _powerAngle;
        public void SetPowerAngle(int value) { _powerAngle = value; DrawChartData(); }
        public int GetExhaustAngle() => _exhaustAngle;
        public void SetExhaustAngle(int value) { _exhaustAngle = value; DrawChartData(); }
        /// <summary>
        /// Opacity given to rectangles that later redraws create; SetStrokeOpacity also applies it
        /// to rectangles already drawn.
        /// </summary>
        private double CurrentOpacity { get => _currentOpacity; set => _currentOpacity = value; }
        /// <summary>
        /// Both values are cached by OnSizeChanged rather than read live from the control.
        /// </summary>
        public double GetChartWidth() => _currentWidth;
        public double GetChartHeight() => _currentHeight;

        /// <summary>
        /// Delegate behind AddRangeChangedHandler and RemoveRangeChangedHandler;
        /// OnWindowRangeChanged invokes it with the new range.
        /// </summary>
        private EventHandler<ChartRange> _windowRangeChanged;

        /// <summary>
        /// Stroke marker settings in degrees; FiringMath.GetStrokeAngles turns them into a position
        /// for each row.
        /// </summary>
        private int _intakeAngle = 40, _compressionAngle = 10, _powerAngle = 10, _exhaustAngle = 60;
        private double _currentOpacity, _currentWidth, _currentHeight;

        public FiringOrderControl()
        {
            // InitializeComponent creates the named elements such as overlayPanel and chartCanvas,
            // so it has to run before the subscription below uses overlayPanel.
            InitializeComponent();
            // Dragging the range slider's thumbs moves the chart's window.
            overlayPanel.PropertyChanged += (s, e) => WindowRange = overlayPanel.Range;
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
            this.MouseLeftButtonUp += OnMouseLeftButtonUp;
            this.MouseMove += OnMouseMove;
            this.MouseLeave += OnMouseLeave;
            this.SizeChanged += OnSizeChanged;
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Handlers receive this control as sender and the new range, after the chart has already
        /// been redrawn for it.
        /// </summary>
        public void AddRangeChangedHandler(EventHandler<ChartRange> handler)
        {
            _windowRangeChanged += handler;
        }

        public void RemoveRangeChangedHandler(EventHandler<ChartRange> handler)
        {
            _windowRangeChanged -= handler;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => Cleanup();
        
        /// <summary>
        /// Releases the toggles and drawn lines; the Loaded, mouse and size handlers stay attached,
        /// so a control loaded again is rebuilt by OnLoaded and can still be dragged and resized.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                // Checked and Unchecked are detached before the buttons are removed, so the
                // removed toggles no longer hold references to this control's handlers.
                foreach (var child in cylinderSelectorGrid.Children)
                {
                    if (child is ToggleButton button)
                    {
                        button.Checked -= OnCylinderToggleChecked;
                        button.Unchecked -= OnCylinderToggleUnchecked;
                    }
                }

                cylinderSelectorGrid.Children.Clear();
                cylinderSelectorGrid.ColumnDefinitions.Clear();
                gridCanvas.Children.Clear();
                Log.Information("Chart resources cleaned up successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during cleanup");
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stroke rectangles start half transparent; each load resets any value set earlier
                // through SetStrokeOpacity.
                CurrentOpacity = 0.5;
                Refresh();
                Log.Information("Chart loaded successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading chart");
            }
        }

        /// <summary>
        /// Order matters: FiringMath is prepared for the cylinder count before the toggles and rows
        /// ask it for cylinder numbers and display rows, and UpdateVisibility comes last because it
        /// picks the table or the slider and redraws again.
        /// </summary>
        private void Refresh()
        {
            FiringMath.Prepare(_cylinderCount);
            GenerateCylinderNumberToggles();
            DrawChartData();
            UpdateVisibility();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Point pos = e.GetPosition(this);
                // The position inside the control decides between resize and drag, while the delta
                // base below uses the parent's coordinates, because the control itself moves under
                // the mouse and its own coordinates would shift with it.
                ResizeEdge dir = GetResizeDirection(pos);

                if (dir != ResizeEdge.None)
                {
                    _isResizing = true;
                    _resizeDirection = dir;
                }
                else
                {
                    _isDragging = true;
                }

                _dragStart = e.GetPosition(this.Parent as IInputElement);
                // Capturing the mouse keeps move and up events coming to this control when the
                // pointer leaves it mid-drag; OnMouseLeftButtonUp releases the capture.
                this.CaptureMouse();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in mouse down handler");
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any release ends both modes and resets the cursor, whichever mode was active.
                _isDragging = false;
                _isResizing = false;
                _resizeDirection = ResizeEdge.None;
                this.ReleaseMouseCapture();
                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in mouse up handler");
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Point currentPosition = e.GetPosition(this);
                
                if (_isDragging)
                {
                    Point parentPosition = e.GetPosition(this.Parent as IInputElement);
                    double deltaX = parentPosition.X - _dragStart.X;
                    double deltaY = parentPosition.Y - _dragStart.Y;
                    
                    // Moves the control by the mouse offset since the last event. Example: a base
                    // of (100, 50) and a new position of (112, 47) move the control 12 px right
                    // and 3 px up.
                    Canvas.SetLeft(this, Canvas.GetLeft(this) + deltaX);
                    Canvas.SetTop(this, Canvas.GetTop(this) + deltaY);
                    
                    _dragStart = parentPosition;
                }
                else if (_isResizing)
                {
                    Point parentPosition = e.GetPosition(this.Parent as IInputElement);
                    double deltaX = parentPosition.X - _dragStart.X;
                    double deltaY = parentPosition.Y - _dragStart.Y;
                    
                    // ApplyResize changes only Width, Height and the Canvas position; the markers
                    // are redrawn here at once, while the rectangles follow when
                    // OnRenderSizeChanged runs after layout.
                    ApplyResize(deltaX, deltaY, _resizeDirection);
                    DrawStrokeMarkers();
                    
                    // As with dragging, the base moves to the full mouse position even when the
                    // size was clamped, so the clamped part of the motion is dropped rather than
                    // saved up.
                    _dragStart = parentPosition;
                }
                else
                {
                    // Update cursor based on position
                    var direction = GetResizeDirection(currentPosition);
                    // Hover feedback only while idle: the cursor shows which edge or corner a
                    // press at this point would resize.
                    this.Cursor = GetCursorForDirection(direction);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in mouse move handler");
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // While a drag or resize holds the mouse capture, the resize cursor stays even
                // when the pointer leaves the control.
                if (!_isDragging && !_isResizing)
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in mouse leave handler");
            }
        }

        /// <summary>
        /// Handles keyboard shortcuts for the chart widget:
        /// - Arrow keys: Move the widget
        /// - Plus/Minus: Resize the widget
        /// </summary>
        /// <param name="e">The key event arguments</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Arrow keys nudge the control by 5 px; plus and minus change both sizes by 10 px
            // under the same 200 by 100 minimum as the mouse resize. Example: Width 205 and minus
            // gives max(200, 195) = 200.
            base.OnKeyDown(e);

            if (e.Key == Key.Left)
            {
                Canvas.SetLeft(this, Canvas.GetLeft(this) - 5);
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                Canvas.SetLeft(this, Canvas.GetLeft(this) + 5);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                Canvas.SetTop(this, Canvas.GetTop(this) - 5);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                Canvas.SetTop(this, Canvas.GetTop(this) + 5);
                e.Handled = true;
            }
            else if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                Width = Math.Max(200, Width + 10);
                Height = Math.Max(100, Height + 10);
                e.Handled = true;
            }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                Width = Math.Max(200, Width - 10);
                Height = Math.Max(100, Height - 10);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any point within 10 px of an edge counts as that edge, and corners are tested before
        /// single edges so they win. Example: on a 300 by 200 control, (295, 4) is TopRight, (150,
        /// 195) is Bottom and (150, 100) is None.
        /// </summary>
        private ResizeEdge GetResizeDirection(Point position)
        {
            const double borderThickness = 10;
            double width = ActualWidth;
            double height = ActualHeight;

            bool isLeft = position.X <= borderThickness;
            bool isRight = position.X >= width - borderThickness;
            bool isTop = position.Y <= borderThickness;
            bool isBottom = position.Y >= height - borderThickness;

            if (isLeft && isTop) return ResizeEdge.TopLeft;
            if (isRight && isTop) return ResizeEdge.TopRight;
            if (isLeft && isBottom) return ResizeEdge.BottomLeft;
            if (isRight && isBottom) return ResizeEdge.BottomRight;
            if (isLeft) return ResizeEdge.Left;
            if (isRight) return ResizeEdge.Right;
            if (isTop) return ResizeEdge.Top;
            if (isBottom) return ResizeEdge.Bottom;

            return ResizeEdge.None;
        }

        private static Cursor GetCursorForDirection(ResizeEdge direction)
        {
            // Opposite corners share one diagonal cursor because they drag along the same
            // diagonal.
            return direction switch
            {
                ResizeEdge.Top or ResizeEdge.Bottom => Cursors.SizeNS,
                ResizeEdge.Left or ResizeEdge.Right => Cursors.SizeWE,
                ResizeEdge.TopLeft or ResizeEdge.BottomRight => Cursors.SizeNWSE,
                ResizeEdge.TopRight or ResizeEdge.BottomLeft => Cursors.SizeNESW,
                _ => Cursors.Arrow
            };
        }

        /// <summary>
        /// Right and bottom edges only change the size; left and top edges also move the control so
        /// the opposite edge stays where it is. Width never goes below 200 px and Height never
        /// below 100 px.
        /// </summary>
        private void ApplyResize(double deltaX, double deltaY, ResizeEdge direction)
        {
            switch (direction)
            {
                case ResizeEdge.Right:
                    Width = Math.Max(200, Width + deltaX);
                    break;
                case ResizeEdge.Bottom:
                    Height = Math.Max(100, Height + deltaY);
                    break;
                // Dragging the left edge moves the control by as much as the clamped width shrinks,
                // so the right edge stays put. Nothing moves once the width is already
                // pinned at 200 and stays there.
                case ResizeEdge.Left:
                    // Example: Width 300 and deltaX 40 give newWidth 260, and Left grows by 40;
                    // deltaX 150 gives max(200, 150) = 200, so Left grows by only 100.
                    double newWidth = Math.Max(200, Width - deltaX);
                    if (newWidth != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidth);
                        Width = newWidth;
                    }
                    break;
                case ResizeEdge.Top:
                    // Same rule as the left edge on the vertical axis. Example: Height 150 and
                    // deltaY -20 give newHeight 170, and Top moves up by 20.
                    double newHeight = Math.Max(100, Height - deltaY);
                    if (newHeight != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                        Height = newHeight;
                    }
                    break;
                case ResizeEdge.BottomRight:
                    Width = Math.Max(200, Width + deltaX);
                    Height = Math.Max(100, Height + deltaY);
                    break;
                case ResizeEdge.TopLeft:
                    double newWidthTL = Math.Max(200, Width - deltaX);
                    double newHeightTL = Math.Max(100, Height - deltaY);
                    // The Canvas shifts use the old Width and Height, so both position adjustments
                    // come before the new sizes are assigned.
                    if (newWidthTL != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidthTL);
                    }
                    if (newHeightTL != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeightTL);
                    }
                    Width = newWidthTL;
                    Height = newHeightTL;
                    break;
                case ResizeEdge.TopRight:
                    // The top edge behaves as in the Top case and the right edge as in the Right
                    // case, so only the vertical position is adjusted.
                    double newHeightTR = Math.Max(100, Height - deltaY);
                    double newWidthTR = Math.Max(200, Width + deltaX);
                    Width = newWidthTR;
                    if (newHeightTR != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeightTR);
                    }
                    Height = newHeightTR;
                    break;
                case ResizeEdge.BottomLeft:
                    // Mirror of TopRight: the height grows downward while the left edge moves the
                    // control sideways; the Canvas shift is computed before Width is replaced.
                    double newWidthBL = Math.Max(200, Width - deltaX);
                    Height = Math.Max(100, Height + deltaY);
                    if (newWidthBL != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidthBL);
                    }
                    Width = newWidthBL;
                    break;
            }
        }

        /// <summary>
        /// Updates the chart configuration including cylinder count, firing order and rotation offset, and clears the selection.
        /// </summary>
        /// <param name="cylinderCount">Number of engine cylinders</param>
        /// <param name="firingOrder">Array representing the engine's firing order</param>
        /// <param name="rotationOffset">Reference offset used to compute the cylinder offsets</param>
        public void Configure(int cylinderCount, int[] firingOrder, int rotationOffset)
        {
            SetCylinderCount(cylinderCount);
            FiringOrder = firingOrder;
            SetRotationOffset(rotationOffset);
            // The selection is cleared before Refresh, so the rebuilt toggles all start unchecked
            // and FiringMath.GetWindow receives -1.
            SetSelectedIndex(-1);
            Refresh();
        }

        /// <summary>
        /// Draws the chart data markers for each cylinder
        /// </summary>
        private void DrawChartData()
        {
            // Returns early while the named canvas has not been created yet.
            if (chartCanvas == null) return;
            
            // Everything on the canvas is cleared first, so each call rebuilds all rectangles,
            // labels and marker lines from the fields.
            chartCanvas.Children.Clear();

            // Get actual canvas dimensions
            double actualWidth = chartCanvas.ActualWidth;
            double actualHeight = chartCanvas.ActualHeight;
            
            // Before the first layout the canvas has zero size; OnRenderSizeChanged calls this
            // method again once a size is known.
            if (actualWidth <= 0 || actualHeight <= 0 || _cylinderCount <= 0)
            {
                return;
            }

            // The bottom 32 px row always holds the selector table or the range slider.
            // The rows share the canvas height minus a 6 px margin and the 32 px bottom row.
            // Example: height 206 and 4 cylinders gives (206 - 6 - 32) / 4 = 42 px per row.
            double rowHeight = (actualHeight - 6 - SELECTION_OVERLAY_HEIGHT) / _cylinderCount;
            
            // Calculate firing intervals
            int[] offsets = FiringOrderSolver.GetCylinderOffsets(FiringOrder, _rotationOffset);

            // Draw chart data for each cylinder
            for (int i = 0; i < _cylinderCount; i++)
            {
                // offsets[i] is printed as row i's angle label, so the solver's array needs at
                // least _cylinderCount entries.
                int offset = offsets[i];
                // Row i shows the events of the cylinder that FiringMath.GetDisplayFiringOrder
                // maps it to, while the offset stays indexed by i.
                int displayRow = FiringMath.GetDisplayFiringOrder(_cylinderCount, i);
                // Events are fetched from the repository's current data on each redraw rather than
                // kept in this control.
                List<CombustionEvent> cylinderEvents = CylinderRepository.GetEventsForCylinder(CylinderRepository.GetCurrent(), displayRow);
                
                DrawCylinderEvents(cylinderEvents, i, offset, rowHeight, actualWidth);
            }

            // The Clear above also removed the marker lines, so they are drawn again after the
            // rows.
            DrawStrokeMarkers();
        }

        /// <summary>
        /// Draws one row: its top is row * rowHeight, and only the events that
        /// FiringMath.GetVisibleEvents keeps for the current window are drawn.
        /// </summary>
        private void DrawCylinderEvents(List<CombustionEvent> cylinderEvents, int row, int offset, double rowHeight, double actualWidth)
        {
            double top = row * rowHeight;
            // The window is computed again for each row from the same inputs, so all rows share
            // one window.
            var (windowStart, windowEnd) = FiringMath.GetWindow(_selectedIndex, _cylinderCount, WindowRange);
            int windowSize = windowEnd - windowStart;
            List<CombustionEvent> visibleEvents = FiringMath.GetVisibleEvents(cylinderEvents, windowStart, windowEnd);
            for (int i = 0; i < visibleEvents.Count; i++)
            {
                var evt = visibleEvents[i];
                // Positions use the full 0 to 720 scale, not the window, so a narrow window leaves
                // empty space instead of zooming. Example: on a 360 px canvas an event from 180 to
                // 360 degrees starts at x 90 and is 90 px wide.
                double left = (evt.GetStart() / 720.0) * actualWidth;
                double width = ((evt.GetEnd() - evt.GetStart()) / 720.0) * actualWidth;
                // Draw the event marker
                var rect = new Rectangle
                {
                    Width = width,
                    Height = rowHeight,
                    Fill = GetEventColor(evt.GetStroke()),
                    Stroke = Brushes.White,
                    StrokeThickness = 0,
                    Opacity = CurrentOpacity
                };
                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                chartCanvas.Children.Add(rect);
                // Draw the event letter label
                var eventLabel = new Label
                {
                    Content = _useFullLabels ? evt.GetStroke().ToString() : evt.GetStroke().ToString()[0].ToString().ToUpper(),
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.Bold,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0),
                    FontSize = 18,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Width = width,
                    Height = rowHeight
                };
                // The letter label covers the same box as its rectangle and centres its text;
                // short labels take the first character of the stroke's enum name in upper case,
                // so Power shows as P, while full labels show the whole name.
                Canvas.SetLeft(eventLabel, left);
                Canvas.SetTop(eventLabel, top);
                chartCanvas.Children.Add(eventLabel);
                // Only the first visible event of a row carries the row's offset, left-aligned in
                // the upper half of the row.
                if (i == 0)
                {
                    var angleLabel = new Label
                    {
                        Content = offset.ToString(),
                        Foreground = Brushes.Black,
                        FontWeight = FontWeights.Bold,
                        Background = Brushes.Transparent,
                        Padding = new Thickness(0),
                        Margin = new Thickness(5, 0, 2, 0),
                        FontSize = 16,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        Width = width,
                        Height = rowHeight / 2
                    };
                    Canvas.SetLeft(angleLabel, left);
                    Canvas.SetTop(angleLabel, top);
                    chartCanvas.Children.Add(angleLabel);
                }

                // A second offset label is right-aligned in the last visible event. It appears
                // only when the window spans more than one firing interval (720 / count degrees).
                if (i == visibleEvents.Count - 1 && windowSize > (720.0 / _cylinderCount))
                {
                    var lastAngleLabel = new Label
                    {
                        Content = offset.ToString(),
                        Foreground = Brushes.Black,
                        FontWeight = FontWeights.Bold,
                        Background = Brushes.Transparent,
                        Padding = new Thickness(0),
                        Margin = new Thickness(5, 0, 2, 0),
                        FontSize = 16,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        Width = width,
                        Height = rowHeight / 2
                    };
                    // The label's Width equals width, so this left edge works out to left - 10,
                    // and the right-aligned number ends 10 px before the event's right end.
                    // Example: an event at x 90 that is 90 px wide gives a label from 80 to 170.
                    // When only one event is visible it is both first and last, so it can carry
                    // both labels.
                    Canvas.SetLeft(lastAngleLabel, left + width - lastAngleLabel.Width - 10); // 10px margin from right
                    Canvas.SetTop(lastAngleLabel, top);
                    chartCanvas.Children.Add(lastAngleLabel);
                }
            }
        }

        /// <summary>
        /// Removes old selection lines from the canvas
        /// </summary>
        private void CleanupOldSelectionLines()
        {
            // Lines are found by their Tag, so only the lines from DrawMarkerLine are removed and
            // the rectangles and labels stay; this lets a resize redraw the markers without a full
            // DrawChartData.
            var oldLines = chartCanvas.Children.OfType<Line>()
                .Where(l => l.Tag as string == "selectionLine")
                .ToList();
            foreach (var oldLine in oldLines)
            {
                chartCanvas.Children.Remove(oldLine);
            }
        }

        /// <summary>
        /// Draws the stroke boundary markers of each cylinder that fall inside the current window range.
        /// </summary>
        private void DrawStrokeMarkers()
        {
            // Clean up any old selection lines
            CleanupOldSelectionLines();

            // Uses the same window as the rows, so markers appear only in the part of the scale
            // where events are drawn.
            var (windowStart, windowEnd) = FiringMath.GetWindow(_selectedIndex, _cylinderCount, WindowRange);

            // Get canvas dimensions
            double canvasWidth = chartCanvas.ActualWidth;
            // One band value is reused for every row; its Top and Bottom are overwritten before
            // each row's marker calls.
            ChartBand band = default;

            // Same row formula as DrawChartData, so the markers line up with the rectangles.
            double rowHeight = (chartCanvas.ActualHeight - 6 - SELECTION_OVERLAY_HEIGHT) / _cylinderCount;

            for (int i = 0; i < _cylinderCount; i++)
            {
                var (intake, compression, power, exhaust) = FiringMath.GetStrokeAngles(_cylinderCount, i, _intakeAngle, _compressionAngle, _powerAngle, _exhaustAngle);
                band.Top = i * rowHeight;
                band.Bottom = band.Top + rowHeight;

                // Calculate line positions on the 720 degree scale
                double intakeX = intake / 720.0 * canvasWidth;
                double compressionX = compression / 720.0 * canvasWidth;
                double powerX = power / 720.0 * canvasWidth;
                double exhaustX = exhaust / 720.0 * canvasWidth;

                // A marker is drawn only when its configured angle is non-zero and its row
                // position lies inside the window, both ends included. Example: with a window of 0
                // to 180, an intake position of exactly 180 is still drawn.
                if (_intakeAngle != 0 && intake >= windowStart && intake <= windowEnd)
                {
                    // Intake and compression markers are red, power and exhaust markers are blue.
                    DrawMarkerLine(intakeX, Brushes.Red, ref band);
                }
                if (_compressionAngle != 0 && compression >= windowStart && compression <= windowEnd)
                {
                    DrawMarkerLine(compressionX, Brushes.Red, ref band);
                }
                if (_powerAngle != 0 && power >= windowStart && power <= windowEnd)
                {
                    DrawMarkerLine(powerX, Brushes.Blue, ref band);
                }
                if (_exhaustAngle != 0 && exhaust >= windowStart && exhaust <= windowEnd)
                {
                    DrawMarkerLine(exhaustX, Brushes.Blue, ref band);
                }
            }
        }

        /// <summary>
        /// Draws a 2 px vertical line at x spanning the band's height; the band is only read here.
        /// </summary>
        private void DrawMarkerLine(double x, Brush brush, ref ChartBand band)
        {
            var verticalLine = new Line
            {
                X1 = x,
                Y1 = band.Top,
                X2 = x,
                Y2 = band.Bottom,
                Stroke = brush,
                StrokeThickness = 2,
                IsHitTestVisible = false,
                Tag = "selectionLine"
            };

            chartCanvas.Children.Add(verticalLine);
            // Z-index 1 keeps the line above the rectangles and labels, which stay at the default
            // 0, and IsHitTestVisible false lets mouse input reach the control below.
            Panel.SetZIndex(verticalLine, 1);
        }

        /// <summary>
        /// The four stroke colours come from resources looked up by key from this control upward;
        /// any other stroke value falls back to gray.
        /// </summary>
        private Brush GetEventColor(EngineStroke eventType)
        {
            switch (eventType)
            {
                case EngineStroke.Intake:
                    return (Brush)FindResource("IntakeBrush");
                case EngineStroke.Compression:
                    return (Brush)FindResource("CompressionBrush");
                case EngineStroke.Power:
                    return (Brush)FindResource("PowerBrush");
                case EngineStroke.Exhaust:
                    return (Brush)FindResource("ExhaustBrush");
                default:
                    return Brushes.Gray;
            }
        }

        /// <summary>
        /// Generates cylinder number toggle buttons
        /// </summary>
        private void GenerateCylinderNumberToggles()
        {
            // Rebuilds every toggle from the current cylinder count and selection.
            if (cylinderSelectorGrid == null) return;

            cylinderSelectorGrid.Children.Clear();
            cylinderSelectorGrid.ColumnDefinitions.Clear();
            
            // One column and one button are created for each number FiringMath returns for this
            // count.
            int[] cylinderNumbers = FiringMath.GetCylinderNumbers(_cylinderCount);

            // Create columns and buttons for proper alignment
            for (int i = 0; i < cylinderNumbers.Length; i++)
            {
                // Add column definition
                cylinderSelectorGrid.ColumnDefinitions.Add(new ColumnDefinition 
                { 
                    Width = new GridLength(1, GridUnitType.Star) 
                });

                // Tag holds the column index that the toggle handlers read back as the selection.
                // IsChecked is set here, before Checked and Unchecked are attached, so building an
                // already checked button runs no handler and causes no redraw.
                var button = new ToggleButton
                {
                    Content = string.Format(Properties.Resources.ChartWidgetCylinderFormat, cylinderNumbers[i]),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0),
                    MinWidth = 48,
                    Tag = i,
                    IsChecked = _selectedIndex == i
                };

                // Set the column for this button
                button.SetValue(Grid.ColumnProperty, i);
                button.SetValue(Grid.RowProperty, 0);
                // Each button gets its own new Style instance from
                // CreateCylinderToggleButtonStyle.
                button.Style = CreateCylinderToggleButtonStyle();

                // Add event handlers
                button.Checked += OnCylinderToggleChecked;
                button.Unchecked += OnCylinderToggleUnchecked;

                cylinderSelectorGrid.Children.Add(button);
            }

            // Redraw the divisions shortly after the grid has been laid out
            this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // The delay starts once the dispatcher runs the call, giving layout time to set
                // the grid's ActualWidth that DrawGraphDivisions needs; if that width is still
                // zero, no lines are drawn.
                await Task.Delay(100);
                DrawGraphDivisions();
            }));
        }

        /// <summary>
        /// Creates a consistent toggle button style for cylinder numbers
        /// </summary>
        /// <returns>A configured Style object ready for ToggleButton application</returns>
        private Style CreateCylinderToggleButtonStyle()
        {
            // Unchecked buttons show white bold text on black with a white border; the trigger
            // below swaps to black on white while a button is checked.
            var baseStyle = new Style(typeof(ToggleButton))
            {
                Setters =
                {
                    new Setter(Control.ForegroundProperty, Brushes.White),
                    new Setter(Control.BackgroundProperty, Brushes.Black),
                    new Setter(Control.BorderBrushProperty, Brushes.White),
                    new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Control.FontWeightProperty, FontWeights.Bold),
                    new Setter(Control.FontSizeProperty, 14.0),
                    new Setter(Control.PaddingProperty, new Thickness(8, 0, 0, 0))
                }
            };

            var trigger = new Trigger
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));

            baseStyle.Triggers.Add(trigger);

            return baseStyle;
        }

        /// <summary>
        /// Draws graph division lines
        /// </summary>
        private void DrawGraphDivisions()
        {
            if (gridCanvas == null || cylinderSelectorGrid == null || _cylinderCount < 1) 
            {
                return;
            }
            
            // The old lines are cleared before the width check, so a zero width leaves the canvas
            // empty.
            gridCanvas.Children.Clear();
            
            double actualWidth = cylinderSelectorGrid.ActualWidth;

            if (actualWidth <= 0)
            {
                return;
            }
            
            double columnWidth = actualWidth / _cylinderCount;
            // The dividers span the control minus the 32 px selector row and the 8 px resize-bar
            // row.
            double lineHeight = this.ActualHeight - SELECTION_OVERLAY_HEIGHT - 8;

            // Draw each column division line
            for (int i = 1; i <= _cylinderCount; i++)
            {
                // Example: a 400 px wide grid with 4 cylinders gives lines at 100, 200, 300 and
                // 400, the last one on the right edge.
                double columnX = i * columnWidth;
                
                var line = new Line
                {
                    X1 = columnX,
                    Y1 = 0,
                    X2 = columnX,
                    Y2 = lineHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 6, 4 },
                    IsHitTestVisible = false
                };

                gridCanvas.Children.Add(line);
            }
        }

        /// <summary>
        /// The toggle table with its dividers and the range slider are shown alternately, never
        /// together, and the chart is redrawn afterwards.
        /// </summary>
        public void UpdateVisibility()
        {
            if (cylinderSelectorGrid != null)
            {
                cylinderSelectorGrid.Visibility = _showTable ? Visibility.Visible : Visibility.Collapsed;
            }

            if (gridCanvas != null)
            {
                gridCanvas.Visibility = _showTable ? Visibility.Visible : Visibility.Collapsed;
                
                if (_showTable)
                {
                    // The 300 ms wait runs on a pool thread and the drawing goes back to the
                    // dispatcher because DrawGraphDivisions touches UI elements; this pass comes
                    // after the 100 ms one started by GenerateCylinderNumberToggles.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Threading.Tasks.Task.Delay(300).Wait();
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DrawGraphDivisions();
                        }));
                    });
                }
            }

            SetOverlayVisible(!_showTable);
            // DrawChartData ends by drawing the markers too; DrawStrokeMarkers then removes those
            // by tag before drawing them again.
            DrawChartData();
            DrawStrokeMarkers();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Cached for GetChartWidth and GetChartHeight.
            _currentWidth = this.ActualWidth;
            _currentHeight = this.ActualHeight;
            
            // Redraw graph divisions when widget size changes
            if (_showTable && gridCanvas != null && gridCanvas.Visibility == Visibility.Visible)
            {
                // Deferred through the dispatcher so the grid has its new width when the dividers
                // are recomputed; this only happens while the table is shown.
                this.Dispatcher.BeginInvoke(new Action(() => 
                { 
                    DrawGraphDivisions();
                }));
            }
        }

        private void OnCylinderToggleChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only buttons built by GenerateCylinderNumberToggles carry an int Tag; any other
                // sender is ignored.
                if (sender is ToggleButton toggleButton && toggleButton.Tag is int columnIndex)
                {
                    // Uncheck all other toggles and remove their event handlers temporarily
                    foreach (var child in cylinderSelectorGrid.Children)
                    {
                        if (child is ToggleButton btn && btn != toggleButton)
                        {
                            // Each other button is unchecked with its handlers detached, so its
                            // Unchecked handler neither clears the selection nor redraws; the
                            // toggles therefore act as a single choice.
                            btn.Checked -= OnCylinderToggleChecked;
                            btn.Unchecked -= OnCylinderToggleUnchecked;
                            btn.IsChecked = false;
                            btn.Checked += OnCylinderToggleChecked;
                            btn.Unchecked += OnCylinderToggleUnchecked;
                        }
                    }
                    
                    // The new index changes the window from FiringMath.GetWindow, so the chart is
                    // redrawn right away.
                    SetSelectedIndex(columnIndex);
                    DrawChartData();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in cylinder toggle checked handler");
            }
        }

        private void OnCylinderToggleUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToggleButton toggleButton && toggleButton.Tag is int columnIndex)
                {
                    // Always allow unchecking - if this is the currently selected cylinder, clear the selection
                    if (_selectedIndex == columnIndex)
                    {
                        SetSelectedIndex(-1);
                    }
                    
                    // Redraw chart to remove highlighting
                    DrawChartData();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in cylinder toggle unchecked handler");
            }
        }

        #region Public Configuration Methods

        internal void Unload()
        {
            // Gives the same release as the Unloaded event for callers that remove the control
            // themselves.
            Cleanup();
        }

        /// <summary>
        /// Sets the opacity of the stroke rectangles
        /// </summary>
        /// <param name="opacity">Opacity value between 0.0 and 1.0</param>
        internal void SetStrokeOpacity(double opacity)
        {
            // Stored first so rectangles created by later redraws use it; rectangles already drawn
            // are changed in place without a redraw.
            CurrentOpacity = opacity;
            
            // Update opacity of existing visual elements
            foreach (var child in chartCanvas.Children)
            {
                if (child is Rectangle rect)
                {
                    rect.Opacity = opacity;
                }
            }
        }

        private void OnResizeBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isResizingFromBar = true;
            // Starts a top-edge-only resize; the base point is in the parent's coordinates, like
            // _dragStart.
            _lastMousePosition = e.GetPosition(this.Parent as IInputElement);
            // The resize bar, not the control, takes the capture so the bar keeps receiving moves
            // outside its 8 px strip.
            Mouse.Capture(sender as IInputElement);
            e.Handled = true;
        }

        private void OnResizeBarMouseMove(object sender, MouseEventArgs e)
        {
            if (_isResizingFromBar)
            {
                Point parentPosition = e.GetPosition(this.Parent as IInputElement);
                double deltaY = parentPosition.Y - _lastMousePosition.Y;
                // Dragging the bar up makes deltaY negative and the control taller, and Top moves
                // up by the same amount so the bottom edge stays. Example: Height 150 and deltaY
                // -30 give 180, and Top decreases by 30.
                double newHeight = Math.Max(100, Height - deltaY);
                if (newHeight != Height)
                {
                    Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                    Height = newHeight;
                }
                _lastMousePosition = parentPosition;
            }
        }

        private void OnResizeBarMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isResizingFromBar = false;
            // Releasing the capture ends the bar resize, so later moves no longer reach the bar
            // when the pointer is outside it.
            Mouse.Capture(null);
            e.Handled = true;
        }
        #endregion

        #region State Persistence Support

        /// <summary>
        /// Called when the window range changes to update the chart display
        /// </summary>
        private void OnWindowRangeChanged()
        {
            // Redraws before notifying, so handlers see the chart already drawn for the new range.
            DrawChartData();
            _windowRangeChanged?.Invoke(this, _range);
        }
        
        /// <summary>
        /// Ensures the chart data is redrawn when the widget size changes
        /// </summary>
        /// <param name="sizeInfo">Information about the size change</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            
            // Force canvas to update its size to match the widget
            if (chartCanvas != null)
            {
                // The canvas is sized to the whole control, so DrawChartData's ActualWidth and
                // ActualHeight follow each resize, and the row formula removes the bottom row from
                // that height.
                chartCanvas.Width = ActualWidth;
                chartCanvas.Height = ActualHeight;
            }
            
            // Redraw chart data with new dimensions
            DrawChartData();
        }

        #endregion
        
        #region Selection Overlay Control
        
        /// <summary>
        /// Sets the overlay panel visibility
        /// </summary>
        /// <param name="visible">True to show the overlay panel, false to hide</param>
        internal void SetOverlayVisible(bool visible)
        {
            if (overlayPanel != null)
            {
                // The slider is collapsed rather than hidden, so it takes no layout space while
                // the table is shown.
                overlayPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        
        #endregion

        /// <summary>
        /// Vertical extent of one row in chartCanvas coordinates, used for the marker lines.
        /// </summary>
        private struct ChartBand
        {
            public double Top;
            public double Bottom;
        }
    }
}
