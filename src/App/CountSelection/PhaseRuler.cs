/*
 * Draws an engine-cycle ruler as a movable, resizable overlay. Each row is a 720-degree strip in
 * which every visible stroke segment becomes a shaded bar labelled with its cylinder number. The
 * bars sit over alternating background cells and under red or blue angle markers. Configure, or
 * the Loaded event, builds a row of toggle buttons for choosing one cylinder. Each redraw clears
 * DiagramCanvas and rebuilds cells, bars and markers from the cylinder count, firing order,
 * offset, selected cylinder and selected stroke, using the StrokeLayout, FiringOrderSolver and
 * FiringMath helpers. Mouse drags on the body or its 10 px edges move or resize the control on its
 * parent Canvas, keys do the same in fixed steps, and a separate grip resizes from the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    internal sealed partial class PhaseRuler : UserControl
    {
        #region Fields

        /// <summary>
        /// A left press sets at most one of these flags and a release clears both. OnMouseMove uses
        /// them to choose between moving, resizing or only updating the cursor.
        /// </summary>
        private bool _isDragging = false;
        private bool _isResizing = false;
        /// <summary>
        /// Holds the last mouse position in the parent's coordinates. It is replaced after every
        /// move, so each MouseMove applies only the change since the previous event.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Holds the edge grabbed at button down. It stays fixed for the whole drag, even if the
        /// pointer leaves that edge band.
        /// </summary>
        private ResizeEdge _resizeHandle = ResizeEdge.None;

        /// <summary>
        /// The top grip keeps its own flag and start point, so a grip drag does not touch the body
        /// drag and edge-resize state.
        /// </summary>
        private bool _isGripResizing = false;
        private Point _gripDragStartPoint;

        /// <summary>
        /// This height is reserved below the rows while the timeline is shown. Background cells,
        /// segment rows and marker rows all subtract it together with a 4 px margin, so the three
        /// stay aligned.
        /// </summary>
        private double _timelineRowHeight = 32.0;

        /// <summary>
        /// These defaults describe four cylinders firing 1-3-4-2 until Configure replaces them.
        /// </summary>
        private int _cylinderCount = 4;
        private int[] _firingOrder = new int[] { 1, 3, 4, 2 };
        private int _firingOffset = 1;
        private bool _showCylinderLabels = false;
        private bool _showTimeline = false;

        /// <summary>
        /// Holds the index of the selected toggle button, matching its Tag, or -1 for none. It
        /// starts at 0, so the first button comes up checked unless Configure has reset it.
        /// </summary>
        private int _currentCylinder;
        /// <summary>
        /// Sets the opacity given to new segment bars. It is set to 0.5 on every Loaded and changed
        /// by SetShadeOpacityAll.
        /// </summary>
        private double _shadeOpacity;
        /// <summary>
        /// Marker settings in degrees, handed to FiringMath.GetMarkerAngles for every cylinder
        /// whenever the markers are redrawn.
        /// </summary>
        private int _powerMarkerAngle = 40;

        private int _intakeMarkerAngle = 10;
        private int _exhaustMarkerAngle = 10;
        private int _compressionMarkerAngle = 60;

        /// <summary>
        /// Names the stroke whose rows and markers are drawn. Null leaves the diagram with
        /// background cells only. It is set only through SelectStrokeByName.
        /// </summary>
        private EngineStroke? _selectedStroke = null;
        /// <summary>
        /// These hold the last ActualWidth and ActualHeight seen by OnSizeChanged, and both are
        /// zero before the first size change.
        /// </summary>
        private double _currentWidth = 0;
        private double _currentHeight = 0;


        #endregion

        #region Properties

        public int GetCylinderCount()
        {
            return _cylinderCount;
        }

        /// <summary>
        /// Only stores the count. The buttons are rebuilt by Configure or SetupControl, while the
        /// next diagram redraw already reads the new value.
        /// </summary>
        public void SetCylinderCount(int value)
        {
            _cylinderCount = value;
        }

        /// <summary>
        /// Passed with the firing offset to FiringOrderSolver.Solve on every redraw to produce the
        /// numbers written on the segments. Setting it redraws nothing.
        /// </summary>
        public int[] FiringOrder
        {
            get => _firingOrder;
            set => _firingOrder = value;
        }

        public int GetFiringOffset()
        {
            return _firingOffset;
        }

        public void SetFiringOffset(int value)
        {
            _firingOffset = value;
        }

        public bool GetShowCylinderLabels()
        {
            return _showCylinderLabels;
        }

        public void SetShowCylinderLabels(bool value)
        {
            _showCylinderLabels = value;
        }

        public bool GetShowTimeline()
        {
            return _showTimeline;
        }

        /// <summary>
        /// Only stores the flag. UpdateVisibility applies it to the selector and dividers, and
        /// later redraws read it to reserve the timeline row.
        /// </summary>
        public void SetShowTimeline(bool value)
        {
            _showTimeline = value;
        }

        public int GetSelectedCylinder()
        {
            return _currentCylinder;
        }

        /// <summary>
        /// Takes a button index, or -1 for none, and updates neither the toggle buttons nor the
        /// diagram.
        /// </summary>
        public void SetSelectedCylinder(int value)
        {
            _currentCylinder = value;
        }

        private double GetShadeOpacity()
        {
            return _shadeOpacity;
        }

        private void SetShadeOpacity(double value)
        {
            _shadeOpacity = value;
        }

        public int GetPowerMarkerAngle()
        {
            return _powerMarkerAngle;
        }

        /// <summary>
        /// Each marker-angle setter redraws the whole diagram, and with it the markers whenever a
        /// stroke is selected.
        /// </summary>
        public void SetPowerMarkerAngle(int value)
        {
            _powerMarkerAngle = value;
            UpdateBlocksTimingVisualization();
        }

        public int GetIntakeMarkerAngle()
        {
            return _intakeMarkerAngle;
        }

        public void SetIntakeMarkerAngle(int value)
        {
            _intakeMarkerAngle = value;
            UpdateBlocksTimingVisualization();
        }

        public int GetExhaustMarkerAngle()
        {
            return _exhaustMarkerAngle;
        }

        public void SetExhaustMarkerAngle(int value)
        {
            _exhaustMarkerAngle = value;
            UpdateBlocksTimingVisualization();
        }

        public int GetCompressionMarkerAngle()
        {
            return _compressionMarkerAngle;
        }

        public void SetCompressionMarkerAngle(int value)
        {
            _compressionMarkerAngle = value;
            UpdateBlocksTimingVisualization();
        }

        public EngineStroke? GetSelectedStroke()
        {
            return _selectedStroke;
        }

        private void SetSelectedStroke(EngineStroke? value)
        {
            _selectedStroke = value;
        }

        public double GetLastWidth()
        {
            return _currentWidth;
        }

        private void SetLastWidth(double value)
        {
            _currentWidth = value;
        }

        public double GetLastHeight()
        {
            return _currentHeight;
        }

        private void SetLastHeight(double value)
        {
            _currentHeight = value;
        }

        #endregion

        #region Constructor

        public PhaseRuler()
        {
            InitializeComponent();
            // Degrees are converted to pixels by dividing by 720 and multiplying by the scaler width.
            _powerMarkerAngle = 40;
            _intakeMarkerAngle = 10;
            _exhaustMarkerAngle = 10;
            _compressionMarkerAngle = 60;

            // The body mouse handlers drive moving and edge resizing. The top grip is handled
            // separately by the OnResizeGrip handlers.
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
            this.MouseLeftButtonUp += OnMouseLeftButtonUp;
            this.MouseMove += OnMouseMove;
            this.MouseLeave += OnMouseLeave;
            this.SizeChanged += OnSizeChanged;

            // Add load handler to refresh when opened
            this.Loaded += OnControlLoaded;
            // Add unload handler to ensure proper cleanup
            this.Unloaded += OnControlUnloaded;
        }
        #endregion

        #region Public Methods

        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            // The Loaded, mouse and size handlers stay attached, so a control that is unloaded and
            // then loaded again is rebuilt and can still be dragged and resized.
            Cleanup();
        }

        /// <summary>
        /// Detaches each button's Checked and Unchecked handlers before dropping the buttons and
        /// their columns, then clears the divider lines. The diagram canvas is left as drawn.
        /// Errors are logged, not thrown.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                // Clean up toggle button handlers
                foreach (var child in CylinderSelectorGrid.Children)
                {
                    if (child is ToggleButton button)
                    {
                        button.Checked -= OnCylinderSelected;
                        button.Unchecked -= OnCylinderDeselected;
                    }
                }
                CylinderSelectorGrid.Children.Clear();
                CylinderSelectorGrid.ColumnDefinitions.Clear();

                // Clean up canvas elements
                GridLinesCanvas.Children.Clear();

                Log.Information(nameof(Cleanup));
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(Cleanup));
            }
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // This runs on every Loaded, so a reloaded control gets fresh buttons and a full
                // redraw. It also resets shading to 0.5, replacing any value set by
                // SetShadeOpacityAll.
                SetShadeOpacity(0.5);
                SetupControl();
                Log.Information(nameof(OnControlLoaded));
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnControlLoaded));
            }
        }
        /// <summary>
        /// Rebuilds the buttons, redraws the diagram, then applies timeline visibility, which
        /// redraws again with the final row layout. A redraw before the canvas has a size draws
        /// nothing, and OnRenderSizeChanged redraws once it is sized.
        /// </summary>
        private void SetupControl()
        {
            // Initialize cylinder selection buttons
            CreateCylinderButtons();

            // Initialize visualization
            UpdateBlocksTimingVisualization();

            // Initialize selector and divider visibility
            UpdateVisibility();
        }

        #endregion

        #region Mouse Interaction

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Point position = e.GetPosition(this);

                // Check if we're on a resize edge
                ResizeEdge handle = GetResizeHandleAtPosition(position);

                if (handle != ResizeEdge.None)
                {
                    _isResizing = true;
                    _resizeHandle = handle;
                }
                else
                {
                    _isDragging = true;
                }

                // The start point is taken relative to the parent, not this control, because the
                // control itself moves during the drag and its own coordinates would shift with
                // it. The cast requires the parent to be a UIElement.
                _dragStartPoint = e.GetPosition((UIElement)Parent);
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving while the
                // pointer is outside the control.
                CaptureMouse();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnMouseLeftButtonDown));
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                _isDragging = false;
                _isResizing = false;
                _resizeHandle = ResizeEdge.None;
                // Releasing capture and resetting the cursor run on any left-button release, even
                // when no drag was active.
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnMouseLeftButtonUp));
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Point position = e.GetPosition(this);

                if (_isDragging)
                {
                    Point currentPoint = e.GetPosition((UIElement)Parent);
                    double deltaX = currentPoint.X - _dragStartPoint.X;
                    double deltaY = currentPoint.Y - _dragStartPoint.Y;

                    // Example: with a start X of 100 and the pointer now at 104, Left grows by 4
                    // and the start becomes 104. Moving needs Canvas.Left and Canvas.Top to be
                    // set, since both attached properties default to NaN.
                    Canvas.SetLeft(this, Canvas.GetLeft(this) + deltaX);
                    Canvas.SetTop(this, Canvas.GetTop(this) + deltaY);

                    _dragStartPoint = currentPoint;
                }
                else if (_isResizing)
                {
                    Point currentPoint = e.GetPosition((UIElement)Parent);
                    double deltaX = currentPoint.X - _dragStartPoint.X;
                    double deltaY = currentPoint.Y - _dragStartPoint.Y;

                    // Resizing changes Width and Height directly. UpdateMarkers then redraws the
                    // marker lines from the canvas size of the last layout.
                    ResizeControl(deltaX, deltaY, _resizeHandle);

                    UpdateMarkers();
                    _dragStartPoint = currentPoint;
                }
                else
                {
                    // Update cursor based on position
                    ResizeEdge handle = GetResizeHandleAtPosition(position);
                    // With no button held, only the cursor changes, showing which edge a press
                    // would grab.
                    Cursor = GetCursorForHandle(handle);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnMouseMove));
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // A leave during a drag or resize keeps the current cursor, and the button-up
                // handler resets it later.
                if (!_isDragging && !_isResizing)
                {
                    Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnMouseLeave));
            }
        }

        #region Key Bindings
        /// <summary>
        /// Keys are handled only while this control has keyboard focus. Arrows move it 5 px. Plus
        /// and minus, on the main keyboard or the keypad, change both sizes by 10 px with the same
        /// 200 by 30 floors as mouse resizing, and the top-left corner stays fixed.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Arrow key movement when focused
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
            // Size using +/-
            else if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                Width = Math.Max(200, Width + 10);
                Height = Math.Max(30, Height + 10);
                e.Handled = true;
            }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                Width = Math.Max(200, Width - 10);
                Height = Math.Max(30, Height - 10);
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Edges are the outer 10 px bands of ActualWidth and ActualHeight. Corners are tested
        /// first, so a point inside two bands gets the diagonal handle. Example: with width 300 and
        /// height 60, point (295, 5) is near both right and top and gives TopRight.
        /// </summary>
        private ResizeEdge GetResizeHandleAtPosition(Point position)
        {
            double edgeThreshold = 10;
            double width = this.ActualWidth;
            double height = this.ActualHeight;

            bool nearLeft = position.X <= edgeThreshold;
            bool nearRight = position.X >= width - edgeThreshold;
            bool nearTop = position.Y <= edgeThreshold;
            bool nearBottom = position.Y >= height - edgeThreshold;

            if (nearLeft && nearTop) return ResizeEdge.TopLeft;
            if (nearRight && nearTop) return ResizeEdge.TopRight;
            if (nearLeft && nearBottom) return ResizeEdge.BottomLeft;
            if (nearRight && nearBottom) return ResizeEdge.BottomRight;

            if (nearLeft) return ResizeEdge.Left;
            if (nearRight) return ResizeEdge.Right;
            if (nearTop) return ResizeEdge.Top;
            if (nearBottom) return ResizeEdge.Bottom;

            return ResizeEdge.None;
        }

        /// <summary>
        /// Maps each handle to the matching two-way resize cursor. None falls through to the arrow.
        /// </summary>
        private static Cursor GetCursorForHandle(ResizeEdge handle)
        {
            switch (handle)
            {
                case ResizeEdge.Left:
                case ResizeEdge.Right:
                    return Cursors.SizeWE;
                case ResizeEdge.Top:
                case ResizeEdge.Bottom:
                    return Cursors.SizeNS;
                case ResizeEdge.TopLeft:
                case ResizeEdge.BottomRight:
                    return Cursors.SizeNWSE;
                case ResizeEdge.TopRight:
                case ResizeEdge.BottomLeft:
                    return Cursors.SizeNESW;
                default:
                    return Cursors.Arrow;
            }
        }

        /// <summary>
        /// Applies one mouse delta to the grabbed edge or corner, clamping width at 200 and height
        /// at 30. Right and bottom changes only alter the size, so the top-left corner stays where
        /// it is.
        /// </summary>
        private void ResizeControl(double deltaX, double deltaY, ResizeEdge handle)
        {
            switch (handle)
            {
                case ResizeEdge.Right:
                {
                    Width = Math.Max(200, Width + deltaX);
                    break;
                }

                case ResizeEdge.Bottom:
                {
                    Height = Math.Max(30, Height + deltaY);
                    break;
                }

                // For left and top edges the opposite edge stays put: the position moves by the
                // change of the clamped size. At the 200 px floor the control neither shrinks nor
                // slides.
                case ResizeEdge.Left:
                {
                    // Example: Left 50, Width 250, pointer moved 10 px left (deltaX -10). newWidth
                    // is 260 and Left becomes 50 + 250 - 260 = 40, so the right edge stays at 300.
                    double newWidth = Math.Max(200, Width - deltaX);
                    if (newWidth != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidth);
                        Width = newWidth;
                    }

                    break;
                }

                case ResizeEdge.Top:
                {
                    double newHeight = Math.Max(30, Height - deltaY);
                    if (newHeight != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                        Height = newHeight;
                    }

                    break;
                }

                case ResizeEdge.BottomRight:
                    Width = Math.Max(200, Width + deltaX);
                    Height = Math.Max(30, Height + deltaY);
                    break;

                case ResizeEdge.TopLeft:
                {
                    double newWidth = Math.Max(200, Width - deltaX);
                    double newHeight = Math.Max(30, Height - deltaY);

                    // The position shifts use the old Width and Height, so they must run before
                    // the new sizes are assigned.
                    if (newWidth != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidth);
                    }
                    if (newHeight != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                    }

                    Width = newWidth;
                    Height = newHeight;
                    break;
                }

                case ResizeEdge.TopRight:
                {
                    // Only the top edge moves here. The height change shifts Top, while the width
                    // grows to the right with Left unchanged.
                    double newHeight = Math.Max(30, Height - deltaY);
                    Width = Math.Max(200, Width + deltaX);

                    if (newHeight != Height)
                    {
                        Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                    }
                    Height = newHeight;
                    break;
                }

                case ResizeEdge.BottomLeft:
                {
                    // This mirrors TopRight: the height grows downward, and only Left shifts, by
                    // the old width minus the new one.
                    double newWidth = Math.Max(200, Width - deltaX);
                    Height = Math.Max(30, Height + deltaY);

                    if (newWidth != Width)
                    {
                        Canvas.SetLeft(this, Canvas.GetLeft(this) + Width - newWidth);
                    }

                    Width = newWidth;
                    break;
                }
            }
        }

        #endregion

        #region Configuration Management

        /// <summary>
        /// Replaces the engine layout and resets the selection to -1 so no button starts checked,
        /// then rebuilds the buttons and redraws. The firing order array is stored as given, not
        /// copied.
        /// </summary>
        public void Configure(int cylinderCount, int[] firingOrder, int firingOffset)
        {
            SetCylinderCount(cylinderCount);
            FiringOrder = firingOrder;
            SetFiringOffset(firingOffset);
            SetSelectedCylinder(-1); // Reset current cylinder
            SetupControl();
        }

        private void UpdateBlocksTimingVisualization()
        {
            // Guards calls made before the named canvas exists.
            if (DiagramCanvas == null) return;

            // Everything on the canvas is removed first, so cells, bars, labels and markers are
            // rebuilt together.
            DiagramCanvas.Children.Clear();

            double containerWidth = DiagramCanvas.ActualWidth;
            double containerHeight = DiagramCanvas.ActualHeight;
            // Before the first layout, ActualWidth and ActualHeight are 0, so nothing is drawn.
            // OnRenderSizeChanged repeats the call once the control has a size.
            if (containerWidth <= 0 || containerHeight <= 0 || GetCylinderCount() <= 0) return;

            UpdateBackgroundCells();

            // order maps a cylinder index from the stroke layout to the number shown on its
            // segments.
            int[] order = FiringOrderSolver.Solve(FiringOrder, GetFiringOffset());

            // With no stroke selected, only the background cells are drawn and no markers.
            if (GetSelectedStroke().HasValue)
            {
                var allPaths = StrokeLayout.GetStrokeRows(GetCylinderCount(), GetSelectedStroke().Value);
                double timelineHeight = GetShowTimeline() ? _timelineRowHeight : 0;
                // Rows share the height left after the 4 px margin and the timeline row. Example:
                // a 200 px canvas with the timeline shown leaves 200 - 4 - 32 = 164 px, so four
                // rows get 41 px each.
                double segmentHeight = (containerHeight - 4 - timelineHeight) / allPaths.Count;

                for (int i = 0; i < allPaths.Count; i++)
                {
                    var path = allPaths[i];
                    DrawSegment(path, order, i, segmentHeight, containerWidth);
                }

                // Markers are added after the bars, and their ZIndex of 1 keeps them above cells,
                // bars and labels.
                UpdateMarkers();
            }
        }

        /// <summary>
        /// Lays one cell per cylinder across the full width, alternating 0.3 and 0.1 opacity,
        /// beneath everything else on the canvas.
        /// </summary>
        private void UpdateBackgroundCells()
        {
            if (DiagramCanvas == null || GetCylinderCount() <= 0) return;

            DiagramCanvas.Children
                .OfType<Rectangle>()
                .Where(r => r.Tag as string == "backgroundCell")
                .ToList()
                .ForEach(r => DiagramCanvas.Children.Remove(r));

            double containerWidth = DiagramCanvas.ActualWidth;
            double containerHeight = DiagramCanvas.ActualHeight;
            if (containerWidth <= 0 || containerHeight <= 0) return;

            // Example: an 800 px wide canvas with 4 cylinders gives 200 px cells at 0, 200, 400
            // and 600, tagged backgroundCell, backgroundCellAlt, backgroundCell and
            // backgroundCellAlt.
            double cellWidth = containerWidth / GetCylinderCount();
            double timelineHeight = GetShowTimeline() ? _timelineRowHeight : 0;

            for (int i = 0; i < GetCylinderCount(); i++)
            {
                double opacity = i % 2 == 0 ? 0.3 : 0.1;
                // The tags let SetShadeOpacityAll tell cells apart from segment bars, which are
                // also rectangles.
                string tag = i % 2 == 0 ? "backgroundCell" : "backgroundCellAlt";

                if (opacity > 0)
                {
                    var cell = new Rectangle
                    {
                        Width = cellWidth,
                        Height = containerHeight - 4 - timelineHeight,
                        Fill = new SolidColorBrush(Color.FromArgb(255, 128, 128, 128)),
                        Opacity = opacity,
                        IsHitTestVisible = false,
                        Tag = tag
                    };

                    Canvas.SetLeft(cell, i * cellWidth);
                    Canvas.SetTop(cell, 0);
                    DiagramCanvas.Children.Add(cell);
                    // ZIndex 0 keeps the cells under the markers. Bars and labels share ZIndex 0
                    // but are added later, so they draw over the cells.
                    Panel.SetZIndex(cell, 0);
                }
            }
        }

        /// <summary>
        /// Draws one row. The row's segments are clipped to the selected cylinder's window, and
        /// each surviving part becomes a shaded bar with its cylinder number centred on it.
        /// </summary>
        private void DrawSegment(List<StrokeSegment> path,
            int[] order,
            int rowIndex,
            double height,
            double containerWidth)
        {
            // This is the row's top offset, row index times row height.
            double top = rowIndex * height;
            (int lowerLimit, int upperLimit) = FiringMath.GetSelectionWindow(GetSelectedCylinder(), GetCylinderCount(), null);
            List<StrokeSegment> visibleSegments = FiringMath.ClipSegments(path, lowerLimit, upperLimit);

            double cycleLength = 720.0;
            foreach (var seg in visibleSegments)
            {
                // Degree limits on the 0 to 720 cycle become pixels. Example: on an 800 px canvas,
                // a segment from 180 to 360 degrees starts at 180 / 720 * 800 = 200 px and is 180
                // / 720 * 800 = 200 px wide.
                double segmentStart = seg.GetLowerLimit() / cycleLength * containerWidth;
                double segmentWidth = (seg.GetUpperLimit() - seg.GetLowerLimit()) / cycleLength * containerWidth;

                var segmentRect = new Rectangle
                {
                    Width = segmentWidth,
                    Height = height,
                    Fill = GetSegmentColor(seg.GetStroke()),
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    Opacity = GetShadeOpacity()
                };

                Canvas.SetLeft(segmentRect, segmentStart);
                Canvas.SetTop(segmentRect, top);
                DiagramCanvas.Children.Add(segmentRect);

                // Add cylinder number
                var cylinderNumber = order[seg.GetCylinderIndex()];
                // The label is sized exactly like its bar, so the content alignment centres the
                // number on the segment. It takes no shade opacity and stays fully opaque when
                // SetShadeOpacityAll runs.
                var numberLabel = new Label
                {
                    Content = cylinderNumber.ToString(),
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.Bold,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0),
                    FontSize = 18,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Width = segmentWidth,
                    Height = height
                };

                Canvas.SetLeft(numberLabel, segmentStart);
                Canvas.SetTop(numberLabel, top);
                DiagramCanvas.Children.Add(numberLabel);
            }
        }

        /// <summary>
        /// Replaces only the tagged marker lines, leaving cells and bars in place. For each
        /// cylinder it asks FiringMath for the four marker angles, finds that cylinder's row, and
        /// draws a vertical line across the row for the angle matching the selected stroke.
        /// </summary>
        private void UpdateMarkers()
        {
            // Remove existing markers
            DiagramCanvas.Children
                .OfType<Line>()
                .Where(l => l.Tag as string == "marker")
                .ToList()
                .ForEach(l => DiagramCanvas.Children.Remove(l));

            (int lowerLimit, int upperLimit) = FiringMath.GetSelectionWindow(GetSelectedCylinder(), GetCylinderCount(), null);
            EngineStroke? selectedStroke = GetSelectedStroke();
            if (!selectedStroke.HasValue) return;

            // AddMarker reads markerTop and markerBottom when it is called, so the loop sets them
            // to each cylinder's row before drawing.
            double markerTop = 0;
            double markerBottom = 0;

            void AddMarker(double position, Brush brush)
            {
                var marker = new Line
                {
                    X1 = position,
                    Y1 = markerTop,
                    X2 = position,
                    Y2 = markerBottom,
                    Stroke = brush,
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                    Tag = "marker"
                };
                DiagramCanvas.Children.Add(marker);
                Panel.SetZIndex(marker, 1);
            }

            var rows = StrokeLayout.GetStrokeRows(GetCylinderCount(), selectedStroke.Value);
            double containerWidth = DiagramCanvas.ActualWidth;
            double timelineHeight = GetShowTimeline() ? _timelineRowHeight : 0;
            // Uses the same row-height formula as UpdateBlocksTimingVisualization, so a marker
            // line spans exactly one segment row.
            double rowHeight = (DiagramCanvas.ActualHeight - 4 - timelineHeight) / rows.Count;

            for (int i = 0; i < GetCylinderCount(); i++)
            {
                (double powerAngle, double intakeAngle, double exhaustAngle, double compressionAngle) =
                    FiringMath.GetMarkerAngles(GetCylinderCount(), i, GetPowerMarkerAngle(), GetIntakeMarkerAngle(), GetExhaustMarkerAngle(), GetCompressionMarkerAngle());

                int rowIndex = StrokeLayout.GetRowIndex(GetCylinderCount(), i);
                markerTop = rowIndex * rowHeight;
                markerBottom = markerTop + rowHeight;

                // Example: on a 1440 px canvas, a power angle of 40 degrees lands at 40 / 720 *
                // 1440 = 80 px from the left.
                double powerPosition = powerAngle / 720.0 * containerWidth;
                double intakePosition = intakeAngle / 720.0 * containerWidth;
                double exhaustPosition = exhaustAngle / 720.0 * containerWidth;
                double compressionPosition = compressionAngle / 720.0 * containerWidth;

                // Each check pairs a value with its own stroke: the value read by
                // GetPowerMarkerAngle gates Power, GetIntakeMarkerAngle gates Intake,
                // GetExhaustMarkerAngle gates Exhaust and GetCompressionMarkerAngle gates
                // Compression. A value of zero hides that marker, and a marker is drawn only if
                // its angle falls inside the selection window, ends included.
                if (_powerMarkerAngle != 0 && selectedStroke.Value == EngineStroke.Power && powerAngle >= lowerLimit && powerAngle <= upperLimit)
                {
                    AddMarker(powerPosition, Brushes.Red);
                }
                if (_intakeMarkerAngle != 0 && selectedStroke.Value == EngineStroke.Intake && intakeAngle >= lowerLimit && intakeAngle <= upperLimit)
                {
                    AddMarker(intakePosition, Brushes.Red);
                }
                if (_exhaustMarkerAngle != 0 && selectedStroke.Value == EngineStroke.Exhaust && exhaustAngle >= lowerLimit && exhaustAngle <= upperLimit)
                {
                    AddMarker(exhaustPosition, Brushes.Blue);
                }
                if (_compressionMarkerAngle != 0 && selectedStroke.Value == EngineStroke.Compression && compressionAngle >= lowerLimit && compressionAngle <= upperLimit)
                {
                    AddMarker(compressionPosition, Brushes.Blue);
                }
            }
        }

        /// <summary>
        /// FindResource throws if a brush key is not found. A stroke value other than the four
        /// listed falls back to gray.
        /// </summary>
        private Brush GetSegmentColor(EngineStroke segmentType)
        {
            switch (segmentType)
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

        #endregion

        #region Cylinder Selection

        /// <summary>
        /// Rebuilds one star-sized column and one toggle button per entry from
        /// FiringMath.GetCylinderOrder, so the buttons share the grid width equally.
        /// </summary>
        private void CreateCylinderButtons()
        {
            if (CylinderSelectorGrid == null) return;

            // Clear existing buttons
            CylinderSelectorGrid.Children.Clear();
            CylinderSelectorGrid.ColumnDefinitions.Clear();

            int[] order = FiringMath.GetCylinderOrder(GetCylinderCount());

            // Create toggle buttons for each cylinder
            for (int i = 0; i < order.Length; i++)
            {
                CylinderSelectorGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });

                // The button shows the cylinder number, but its Tag holds the position i, and that
                // position becomes the selected cylinder. IsChecked is set before the handlers are
                // attached, so restoring the selection raises no Checked event.
                var toggleButton = new ToggleButton
                {
                    Content = $"Cyl: {order[i]}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0),
                    MinWidth = 48,
                    Tag = i,
                    IsChecked = GetSelectedCylinder() == i
                };

                toggleButton.SetValue(Grid.ColumnProperty, i);
                toggleButton.SetValue(Grid.RowProperty, 0);

                // Apply muscle car theme to toggle buttons
                toggleButton.Style = CreateMuscleCarToggleButtonStyle();

                toggleButton.Checked += OnCylinderSelected;
                toggleButton.Unchecked += OnCylinderDeselected;

                CylinderSelectorGrid.Children.Add(toggleButton);
            }

            // Draw the dividers after the layout pass
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Ensure final layout sizes are available (button widths stabilized)
                await System.Threading.Tasks.Task.Delay(100);
                // The queued call awaits a 100 ms delay without blocking the UI thread. It then
                // draws, by which time the new columns have been laid out and
                // CylinderSelectorGrid.ActualWidth is set.
                DrawButtonDividers();
            }));
        }

        /// <summary>
        /// Gives white text on black, left-aligned with 8 px of padding. The trigger inverts this
        /// to black on white while a button is checked, which marks the selected cylinder.
        /// </summary>
        private Style CreateMuscleCarToggleButtonStyle()
        {
            var style = new Style(typeof(ToggleButton));

            style.Setters.Add(new Setter(
                ForegroundProperty,
                Brushes.White));
            style.Setters.Add(new Setter(
                BackgroundProperty,
                Brushes.Black));
            style.Setters.Add(new Setter(
                BorderBrushProperty,
                Brushes.White));
            style.Setters.Add(new Setter(
                BorderThicknessProperty,
                new Thickness(1)));
            style.Setters.Add(new Setter(
                HorizontalContentAlignmentProperty,
                HorizontalAlignment.Left));
            style.Setters.Add(new Setter(
                VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
            style.Setters.Add(new Setter(
                FontWeightProperty,
                FontWeights.Bold));
            style.Setters.Add(new Setter(
                FontSizeProperty,
                14.0));
            style.Setters.Add(new Setter(
                PaddingProperty,
                new Thickness(8, 0, 0, 0)));

            var trigger = new Trigger
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            trigger.Setters.Add(new Setter(ForegroundProperty, Brushes.Black));
            trigger.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            style.Triggers.Add(trigger);

            return style;
        }

        /// <summary>
        /// Draws dashed vertical lines at each column boundary, reaching to 35 px above the
        /// control's bottom. Example: a 400 px grid with 4 cylinders gives lines at 100, 200, 300
        /// and 400, none at 0. A zero width means layout has not run, and nothing is drawn.
        /// </summary>
        private void DrawButtonDividers()
        {
            if (GridLinesCanvas == null || CylinderSelectorGrid == null || GetCylinderCount() < 1) return;

            GridLinesCanvas.Children.Clear();

            double width = CylinderSelectorGrid.ActualWidth;
            if (width <= 0) return;

            double cellWidth = width / GetCylinderCount();
            double height = this.ActualHeight - 35;

            for (int i = 1; i <= GetCylinderCount(); i++)
            {
                double x = i * cellWidth;
                var divider = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 6, 4 },
                    IsHitTestVisible = false
                };

                GridLinesCanvas.Children.Add(divider);
            }
        }

        /// <summary>
        /// Shows the selector and dividers only while the timeline is on. It then redraws, because
        /// the reserved timeline row changes every row height.
        /// </summary>
        public void UpdateVisibility()
        {
            if (CylinderSelectorGrid != null)
            {
                CylinderSelectorGrid.Visibility = GetShowTimeline()
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            if (GridLinesCanvas != null)
            {
                GridLinesCanvas.Visibility = GetShowTimeline()
                    ? Visibility.Visible : Visibility.Collapsed;
                if (GetShowTimeline())
                {
                    // The divider redraw waits 300 ms on a thread-pool thread, then returns to the
                    // UI thread through Dispatcher.BeginInvoke, since the canvas may only be
                    // touched there. By then the newly visible grid has a width.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Threading.Tasks.Task.Delay(300).Wait();
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DrawButtonDividers();
                        }));
                    });
                }
            }

            UpdateBlocksTimingVisualization();
            UpdateMarkers();
        }

        /// <summary>
        /// Keeps the last size for GetLastWidth and GetLastHeight. While the dividers are showing,
        /// it queues a redraw through the dispatcher so they follow the new selector width.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetLastWidth(this.ActualWidth);
            SetLastHeight(this.ActualHeight);
            if (GetShowTimeline() && GridLinesCanvas != null && GridLinesCanvas.Visibility == Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DrawButtonDividers();
                }));
            }
        }

        /// <summary>
        /// Enforces a single selection. Every other button is unchecked with its handlers detached,
        /// so no OnCylinderDeselected redraw fires for it, and the handlers are reattached right
        /// after. The checked button's Tag index then becomes the selection, and the diagram is
        /// redrawn once.
        /// </summary>
        private void OnCylinderSelected(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToggleButton selectedButton &&
                    selectedButton.Tag is int cylinderIndex)
                {
                    foreach (var child in CylinderSelectorGrid.Children)
                    {
                        if (child is ToggleButton button &&
                            button != selectedButton)
                        {
                            button.Checked -= OnCylinderSelected;
                            button.Unchecked -= OnCylinderDeselected;
                            button.IsChecked = false;
                            button.Checked += OnCylinderSelected;
                            button.Unchecked += OnCylinderDeselected;
                        }
                    }

                    SetSelectedCylinder(cylinderIndex);

                    // Update the visualization
                    UpdateBlocksTimingVisualization();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnCylinderSelected));
            }
        }

        /// <summary>
        /// Fires when the user unchecks the selected button, leaving no cylinder selected. The
        /// index check keeps an Unchecked from another button from clearing a selection that has
        /// already moved.
        /// </summary>
        private void OnCylinderDeselected(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToggleButton deselectedButton &&
                    deselectedButton.Tag is int cylinderIndex)
                {
                    if (GetSelectedCylinder() == cylinderIndex)
                    {
                        SetSelectedCylinder(-1); // No selection
                    }

                    UpdateBlocksTimingVisualization();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(OnCylinderDeselected));
            }
        }
       
        /// <summary>
        /// Stores the new opacity for bars drawn later and applies it at once to every existing
        /// rectangle that is not a background cell. Segment bars have no Tag, so the
        /// null-conditional test gives false for them and they are updated.
        /// </summary>
        internal void SetShadeOpacityAll(double newValue)
        {
            SetShadeOpacity(newValue);

            foreach (var child in DiagramCanvas.Children)
            {
                if (child is Rectangle rect)
                {
                    // Background cells ("backgroundCell" and "backgroundCellAlt") keep their 0.3
                    // and 0.1 striping; only the segment bars take the new value.
                    var isBackgroundCell = rect.Tag?.ToString().StartsWith("backgroundCell") == true;
                    if (!isBackgroundCell)
                    {
                        rect.Opacity = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// Capture goes to the grip element, the sender, so its move and up events keep arriving
        /// after the pointer leaves it. The start point uses parent coordinates for the same reason
        /// as body drags.
        /// </summary>
        private void OnResizeGripMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isGripResizing = true;
            _gripDragStartPoint = e.GetPosition((UIElement)Parent);
            Mouse.Capture((UIElement)sender);
            e.Handled = true;
        }

        private void OnResizeGripMouseMove(object sender, MouseEventArgs e)
        {
            if (_isGripResizing)
            {
                Point currentPoint = e.GetPosition((UIElement)Parent);
                double deltaY = currentPoint.Y - _gripDragStartPoint.Y;
                // This top grip has its own 100 px floor, unlike the 30 px floor for edge
                // resizing, and it keeps the bottom edge fixed by moving Top by the height change.
                double newHeight = Math.Max(100, Height - deltaY);
                if (newHeight != Height)
                {
                    Canvas.SetTop(this, Canvas.GetTop(this) + Height - newHeight);
                    Height = newHeight;
                }
                // Example: with Height 150 and the pointer moved 20 px down (deltaY 20), newHeight
                // is 130 and Top grows by 20. At the 100 px floor nothing changes, though the
                // start point still advances.
                _gripDragStartPoint = currentPoint;
            }
        }

        private void OnResizeGripMouseUp(object sender, MouseButtonEventArgs e)
        {
            _isGripResizing = false;
            Mouse.Capture(null);
            e.Handled = true;
        }

        /// <summary>
        /// Sizes DiagramCanvas to the control's rendered size and redraws from the canvas's current
        /// ActualWidth and ActualHeight.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Update row heights based on the actual rendered size
            if (DiagramCanvas != null)
            {
                DiagramCanvas.Width = this.ActualWidth;
                DiagramCanvas.Height = this.ActualHeight;
                UpdateBlocksTimingVisualization();
            }
        }
        /// <summary>
        /// Maps a tab name to the stroke whose rows and markers are shown. Any other name clears
        /// the stroke, so the redraw leaves only background cells.
        /// </summary>
        internal void SelectStrokeByName(string tabName)
        {
            switch (tabName)
            {
                case "SparkAdvance":
                    SetSelectedStroke(EngineStroke.Power);
                    break;
                case "ExhaustDuration":
                    SetSelectedStroke(EngineStroke.Exhaust);
                    break;
                case "IntakeDuration":
                    SetSelectedStroke(EngineStroke.Intake);
                    break;
                case "SparkRetard":
                    SetSelectedStroke(EngineStroke.Compression);
                    break;
                default:
                    SetSelectedStroke(null);
                    break;
            }

            UpdateBlocksTimingVisualization();
        }

        #endregion
    }
}
