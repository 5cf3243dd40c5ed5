/*
 * Runs an annotation window built around one drawing canvas. The toolbar's general tools are pen,
 * line, arrow, text, eraser and rectangle; the window also adds a slope tool for SlopeAngle mode
 * and a guide tool for InCylinder mode. Mouse handlers first route an event by the current mode
 * and then by the toolbar's current tool. Rectangles are drawn here with two clicks and resized
 * through a shared RectangleDragState; the other tools keep their own state. One UndoManager is
 * built in the constructor and handed to the tools before any handler is attached. ClearCanvas
 * rebuilds the canvas children while keeping the loaded image, the two 10-unit edge strips, a
 * dashed guide and the charts. A loaded image is fitted and centred on the canvas, can be rotated,
 * and is saved by rendering the canvas and cropping it to the image.
 */
using Microsoft.Win32;
using Scopemate.Models;
using ScopemateShared.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace App.CountSelection
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal sealed partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// When true in SlopeAngle mode, Escape or opening the context menu takes _currentLine off
        /// the canvas and sets this back to false.
        /// </summary>
        private bool _drawingSlopeLine;
        /// <summary>
        /// Raised by CloseButton_Click once any unsaved image has been dealt with; callers
        /// subscribe through AddCloseRequestedHandler and RemoveCloseRequestedHandler.
        /// </summary>
        private event EventHandler _requestCloseApp;
        /// <summary>
        /// While true, RootWindow_MouseLeftButtonDown does not drag the window. InitializeWindow
        /// and OnViewportChanged set it to true, and PinButton_Click toggles it.
        /// </summary>
        private bool _isPinned;
        /// <summary>
        /// Holds the last mode other than None that reached SwitchMode. Only a switch to a
        /// different mode other than None clears the canvas.
        /// </summary>
        private ModeEnum _lastMode;
        private Tuple<Line, TextBlock, Ellipse, Ellipse> _selectedSlopeLine;
        /// <summary>
        /// Captured when a rectangle resize begins. When the resize ends, it is passed to the undo
        /// manager as the rectangle's prior state and then reset to null.
        /// </summary>
        private RectangleSnapshot _rectangleSnapshot;
        /// <summary>
        /// The Image element of the picture being edited. ClearCanvas keeps it while EditingImage
        /// is true, and RotateImage refits it.
        /// </summary>
        private Image _editingImage;
        private bool _isEditingImage;
        /// <summary>
        /// Invoked by LicenseButton_Click; while it is null, LicenseButtonVisibility reports
        /// Collapsed.
        /// </summary>
        private Func<bool> _showLicenseWindow;
        private TransparencyEditorWindow _resultsWindow;
        /// <summary>
        /// Used by GetResultsWindow to build the results window the first time it is needed.
        /// </summary>
        private Func<TransparencyEditorWindow> _resultsWindowFactory;
        /// <summary>
        /// Target file for saving the edited image; when it is null or empty, CloseButton_Click
        /// asks for a file name before saving.
        /// </summary>
        private string _imagePath;
        /// <summary>
        /// Holds whatever BitmapSaver.SaveCropped returned for the last successful save.
        /// </summary>
        private string _exportPath;
        /// <summary>
        /// Half-transparent strips 10 units wide along the left and bottom canvas edges. They are
        /// created in DrawingCanvasEditor_Loaded and resized in UpdateLockStrips, and clicks inside
        /// them are ignored.
        /// </summary>
        private Rectangle _leftLock;
        private Rectangle _bottomLock;
        /// <summary>
        /// Both charts are created on first show and then only hidden or shown. ClearCanvas re-adds
        /// them to the canvas after clearing it.
        /// </summary>
        private FiringOrderControl _pistonChart;
        private PhaseRuler _phaseRuler;
        private GuideTool _guideTool;
        private LineTool _lineTool;
        private HighlightTool _highlightTool;
        private PenTool _penTool;
        private TextTool _textTool;
        private SlopeTool _slopeTool;
        private ViewportController _viewport;
        private ArrowTool _arrowTool;
        /// <summary>
        /// Shared by the pen, line, arrow, text, slope and guide tools and by the rectangle code
        /// here, so undo and redo span all of them.
        /// </summary>
        private UndoManager _undoManager;
        private event PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Emptied in ClearCollections.
        /// </summary>
        private readonly List<Tuple<Line, TextBlock, Ellipse, Ellipse>> _movablePointers = new List<Tuple<Line, TextBlock, Ellipse, Ellipse>>();
        private ModeEnum _mode = ModeEnum.None;
        /// <summary>
        /// Finished rectangles on the canvas. DetachRectangle and ReattachRectangle keep this list
        /// and the canvas children in step.
        /// </summary>
        private readonly List<Rectangle> _movableRectangles = new List<Rectangle>();
        /// <summary>
        /// Holds the start and end points, the preview rectangle, and the rectangle being resized
        /// with its grabbed handle. A start point with no end point means a rectangle is half
        /// drawn.
        /// </summary>
        private readonly RectangleDragState _rectanglesState = new RectangleDragState();
        /// <summary>
        /// The line that Escape and the context menu take off the canvas while _drawingSlopeLine is
        /// set in SlopeAngle mode.
        /// </summary>
        private readonly Line _currentLine = new Line();
        /// <summary>
        /// Starts at 3; the LineWidth setter keeps it between 1 and 14. New, preview and restyled
        /// rectangles use it as their stroke thickness.
        /// </summary>
        private double _lineWidthDip = 3.0;   // logical (DIP) line width
        /// <summary>
        /// Exposed through LineWidthOptions for binding.
        /// </summary>
        private readonly List<ComboItem> _lineWidthOptions = LineWidthPresets.GetOptions();

        /// <summary>
        /// Builds the undo manager first because most tools take it at construction or just after.
        /// The guide tool exists only when LicenseService2.td returns true for
        /// FeatureFlag.InCylinder, so every later use of _guideTool is null-guarded.
        /// </summary>
        internal MainWindow()
        {
            InitializeComponent();
            // Bindings in the window's markup resolve against this window's own properties, such
            // as LineWidth, CanUndo and CanRedo.
            DataContext = this;
            _undoManager = new UndoManager(DrawingCanvas);
            // Lets UndoManager_PropertyChanged forward the undo manager's change notifications to
            // bindings on this window.
            _undoManager.PropertyChanged += UndoManager_PropertyChanged;
            _penTool = new PenTool(DrawingCanvas, Toolbar, _undoManager);
            _lineTool = new LineTool(DrawingCanvas, Toolbar, _undoManager);
            _highlightTool = new HighlightTool(DrawingCanvas, Toolbar);
            _arrowTool = new ArrowTool(DrawingCanvas, Toolbar, _undoManager);
            _textTool = new TextTool(DrawingCanvas, Toolbar);
            _textTool.SetUndoManager(_undoManager);
            _slopeTool = new SlopeTool(DrawingCanvas, Toolbar);
            _slopeTool.SetUndoManager(_undoManager);
            _viewport = new ViewportController(DrawingCanvas, OnViewportChanged);
            if (LicenseService2.td(FeatureFlag.InCylinder))
            {
                _guideTool = new GuideTool(DrawingCanvas, Toolbar);
                // When the guide tool reports a change, the toolbar re-checks whether its reset
                // button should show, using CanResetGuides.
                _guideTool.SetChangedCallback(RefreshToolbarReset);
                _guideTool.SetUndoManager(_undoManager);
            }

            Loaded += MainWindow_Loaded;
            ContentRendered += MainWindow_ContentRendered;
            StateChanged += MainWindow_StateChanged;
            Log.Information("MainWindow initialized");

            // Preview (tunnelling) key handling at window level, so undo, redo and Escape are seen
            // before the focused element gets the key.
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            DrawingCanvas.PreviewMouseRightButtonDown += DrawingCanvas_PreviewMouseRightButtonDown;

            DrawingCanvas.Loaded += DrawingCanvasEditor_Loaded;
            DrawingCanvas.SizeChanged += DrawingCanvas_SizeChanged;
            DrawingCanvas.MouseRightButtonDown += DrawingCanvas_MouseRightButtonDown;
            DrawingCanvas.MouseMove += DrawingCanvas_MouseMove;

            DrawingCanvas.MouseLeftButtonUp += DrawingCanvas_MouseLeftButtonUp;

            Toolbar.AddFontSizeChangedHandler(Toolbar_FontSizeChanged);
            Toolbar.AddFontChangedHandler(Toolbar_FontChanged);
            Toolbar.AddColorChangedHandler(Toolbar_ColorChanged);
            Toolbar.AddThicknessChangedHandler(Toolbar_ThicknessChanged);
            Toolbar.AddResetRequestedHandler(Toolbar_ResetRequested);
            // A mode picked on the toolbar goes through SwitchMode, which may clear the canvas,
            // rather than through ApplyMode.
            Toolbar.AddModeChangedHandler((sender, mode) => SwitchMode(mode));
        }

        /// <summary>
        /// Handlers added here run when the user confirms closing in CloseButton_Click.
        /// </summary>
        internal void AddCloseRequestedHandler(EventHandler handler)
        {
            _requestCloseApp += handler;
        }

        internal void RemoveCloseRequestedHandler(EventHandler handler)
        {
            _requestCloseApp -= handler;
        }

        private bool GetIsPinned()
        {
            return _isPinned;
        }

        private void SetIsPinned(bool pinned)
        {
            _isPinned = pinned;
        }

        internal ModeEnum GetCurrentMode()
        {
            return _mode;
        }

        /// <summary>
        /// Sets the mode and raises a change notification without clearing the canvas or hiding
        /// overlays; SwitchMode calls this after doing that work.
        /// </summary>
        internal void ApplyMode(ModeEnum mode)
        {
            _mode = mode;
            RaisePropertyChanged(StringTable.bmt(-1893407577));
            Log.Information(StringTable.bmt(-1893401781), _mode);
        }

        private List<Rectangle> GetMovableRectangles()
        {
            return _movableRectangles;
        }

        public Tuple<Line, TextBlock, Ellipse, Ellipse> SelectedSlopeLine
        {
            get => _selectedSlopeLine;
            private set => _selectedSlopeLine = value;
        }

        /// <summary>
        /// The guide reset needs InCylinder mode, a guide tool, and a count of at least 2 from the
        /// guide tool.
        /// </summary>
        private bool CanResetGuides()
        {
            // The toolbar calls this through the delegate registered in InitializeWindow.
            // RefreshToolbarReset makes it re-query after guide changes.
            return GetCurrentMode() == ModeEnum.InCylinder && _guideTool != null && _guideTool.GetPointCount() >= 2;
        }

        public string OtherModeName
        {
            // Returns one fixed table string whatever the current mode is.
            get { return StringTable.bmt(-1893401757); }
        }

        /// <summary>
        /// Creates the results window lazily and caches it. The factory runs again on a later call
        /// only while the cached window is still null, so a factory that returns null is retried.
        /// With neither a window nor a factory this returns null, which ShowResultsButton_Click
        /// reports as an error.
        /// </summary>
        internal TransparencyEditorWindow GetResultsWindow()
        {
            if (_resultsWindow == null && _resultsWindowFactory != null)
            {
                _resultsWindow = _resultsWindowFactory();
            }
            return _resultsWindow;
        }

        /// <summary>
        /// Replaces the cached window. Passing null makes the next GetResultsWindow call use the
        /// factory again, if one is set.
        /// </summary>
        internal void SetResultsWindow(TransparencyEditorWindow window)
        {
            _resultsWindow = window;
        }

        internal void SetResultsWindowFactory(Func<TransparencyEditorWindow> factory)
        {
            _resultsWindowFactory = factory;
        }

        /// <summary>
        /// True while a loaded image is on the canvas and not yet saved or discarded. While it is
        /// true, ClearCanvas keeps the image and closing prompts to save. The setter notifies
        /// bindings and logs the new value.
        /// </summary>
        public bool EditingImage
        {
            get => _isEditingImage;
            private set
            {
                _isEditingImage = value;
                RaisePropertyChanged(StringTable.bmt(-1893401738));
                Log.Information(StringTable.bmt(-1893401851), _isEditingImage);
            }
        }

        internal string GetImagePath()
        {
            return _imagePath;
        }

        private void SetImagePath(string path)
        {
            _imagePath = path;
        }

        internal string GetExportPath()
        {
            return _exportPath;
        }

        private void SetExportPath(string path)
        {
            _exportPath = path;
        }

        public Func<bool> ShowLicenseWindow
        {
            get => _showLicenseWindow;
            // Raises a change notification whenever a new callback is assigned, even one equal to
            // the old callback.
            set
            {
                _showLicenseWindow = value;
                RaisePropertyChanged(StringTable.bmt(-1893401654));
            }
        }

        public double LineWidth
        {
            get => _lineWidthDip;
            set
            {
                // Clamps to the range 1 to 14. For example, 20 becomes 14 and 0.5 becomes 1.
                double clamped = Math.Max(1.0, Math.Min(14.0, value));
                // Changes smaller than 0.01 are dropped without a notification. For example, with
                // the width at 3, setting 3.005 does nothing.
                if (Math.Abs(clamped - _lineWidthDip) < 0.01) return;

                _lineWidthDip = clamped;
                RaisePropertyChanged(StringTable.bmt(-1893401644));
            }
        }

        public List<ComboItem> LineWidthOptions => _lineWidthOptions;

        /// <summary>
        /// Registered as the guide tool's change callback in the constructor.
        /// </summary>
        private void RefreshToolbarReset()
        {
            Toolbar.RefreshResetVisibility();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeWindow();
        }

        /// <summary>
        /// Queued at Background priority, so the toolbar appears only after the dispatcher has
        /// finished the higher-priority work already queued, such as layout and rendering.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowToolbar));
        }

        /// <summary>
        /// Runs on Loaded, after the named parts from markup exist. The window starts pinned. The
        /// overlay gets getter delegates rather than chart objects, so it sees charts that are
        /// created later.
        /// </summary>
        private void InitializeWindow()
        {
            Toolbar.SetOnToolChosen(ApplyPinned);
            Toolbar.SetOnChartChanged(OnChartChanged);
            Toolbar.SetResetAvailability(CanResetGuides);
            WindowManager.InitializeScaleComboBox(ScaleComboBox);
            WindowManager.ApplyFakeMaximize(this);
            ApplyPinned(true);
            Toolbar.UpdateToolButtons();
            Overlay.SetPistonChartProvider(GetPistonChart);
            Overlay.SetPhaseRulerProvider(GetPhaseRuler);
            Overlay.InitializeCylinderCount();
        }

        public Visibility LicenseButtonVisibility
        {
            // Collapsed while no license callback is set; otherwise visible.
            get
            {
                if (ShowLicenseWindow == null)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            WindowManager.HandleStateChanged(this);
        }

        private void RootWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is allowed only when the window is unpinned and the left button is still
            // down; DragMove needs the button to be held.
            if (sender is Window window && !GetIsPinned() && e.LeftButton == MouseButtonState.Pressed)
            {
                Window.GetWindow(window)?.DragMove();
            }
        }

        /// <summary>
        /// Gives the canvas keyboard focus first, so canvas key handling such as Canvas_KeyDown can
        /// receive keys. Presses on the edge strips are ignored. A mode-specific tool may act, and
        /// then the toolbar tool also acts; in SlopeAngle mode both the slope tool and, for
        /// example, the pen can handle the same press. Any exception is logged and shown in an
        /// error box.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Keyboard.Focus(DrawingCanvas);
                Point position = e.GetPosition(DrawingCanvas);
                // These match the strips sized in UpdateLockStrips. For example, on a canvas 600
                // high, a press at Y 590 or below, or at X 10 or less, is ignored.
                bool onLeftLock = position.X <= 10;
                bool onBottomLock = position.Y >= DrawingCanvas.ActualHeight - 10;
                if (onLeftLock || onBottomLock)
                {
                    return;
                }

                if (GetCurrentMode() == ModeEnum.SlopeAngle)
                {
                    SlopeTool_MouseDown(sender, e);
                }
                else if (GetCurrentMode() == ModeEnum.InCylinder && Toolbar.GetTool() == ToolEnum.None)
                {
                    // In InCylinder mode, guides take the press only when no toolbar tool is
                    // active.
                    _guideTool?.HandleMouseDown(e, DrawingCanvas, Toolbar);
                }

                switch (Toolbar.GetTool())
                {
                    case ToolEnum.Pen:
                        _penTool.StartStroke(e);
                        break;
                    case ToolEnum.Text:
                        HandleTextClick(e);
                        break;
                    case ToolEnum.Rectangle:
                        HandleRectangleClick(e);
                        break;
                    case ToolEnum.Line:
                        _lineTool.StartLine(e);
                        break;
                    case ToolEnum.Arrow:
                        _arrowTool.StartArrow(e);
                        break;
                    case ToolEnum.Eraser:
                        HandleEraserClick(e);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893401628));
                ShowError(StringTable.bmt(-1893401689));
            }
        }

        private void HandleTextClick(MouseButtonEventArgs e)
        {
            _textTool.StartText(e);
        }

        /// <summary>
        /// Erases pen strokes and arrows under the point. Rectangles are erased through their own
        /// Rectangle_MouseLeftButtonDown handler instead.
        /// </summary>
        private void HandleEraserClick(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(DrawingCanvas);
            _penTool.EraseAt(position);
            _arrowTool?.EraseAt(position);
        }

        /// <summary>
        /// Creates a rectangle with two clicks: the first records the start point and the second
        /// finishes it. FinishRectangle clears both points, so the next click starts a new
        /// rectangle.
        /// </summary>
        private void HandleRectangleClick(MouseButtonEventArgs e)
        {
            if (!_rectanglesState.GetStartPoint().HasValue)
            {
                StartRectangle(e);
                return;
            }
            if (!_rectanglesState.GetEndPoint().HasValue)
            {
                FinishRectangle(e);
            }
        }

        /// <summary>
        /// Builds the final rectangle from the two corners in whichever order they were clicked.
        /// For example, a start of (100,50) and an end of (40,80) give left 40, top 50, width 60
        /// and height 30. The preview is then replaced by the real rectangle.
        /// </summary>
        private void FinishRectangle(MouseButtonEventArgs e)
        {
            try
            {
                _rectanglesState.SetEndPoint(e.GetPosition(DrawingCanvas));
                if (!_rectanglesState.GetStartPoint().HasValue || !_rectanglesState.GetEndPoint().HasValue)
                {
                    return;
                }

                Point start = _rectanglesState.GetStartPoint().Value;
                Point end = _rectanglesState.GetEndPoint().Value;
                Rectangle rectangle = new Rectangle
                {
                    Stroke = RenderHelper.CreateBrush(Toolbar.GetColor()),
                    StrokeThickness = LineWidth,
                    Width = Math.Abs(end.X - start.X),
                    Height = Math.Abs(end.Y - start.Y)
                };
                // Each finished rectangle gets this handler so it can later be erased or resized
                // with a click.
                rectangle.MouseLeftButtonDown += Rectangle_MouseLeftButtonDown;
                Canvas.SetTop(rectangle, Math.Min(start.Y, end.Y));
                Canvas.SetLeft(rectangle, Math.Min(start.X, end.X));

                if (DrawingCanvas.Children.Contains(_rectanglesState.GetPreviewRectangle()))
                {
                    DrawingCanvas.Children.Remove(_rectanglesState.GetPreviewRectangle());
                }
                DrawingCanvas.Children.Add(rectangle);
                GetMovableRectangles().Add(rectangle);
                // Undo takes the rectangle off and redo puts it back; EraseRectangle records the
                // same pair the other way round.
                _undoManager?.RecordAction(() => DetachRectangle(rectangle), () => ReattachRectangle(rectangle), ToolEnum.Rectangle);

                // Resets the drag state for the next rectangle and brings back the eraser and text
                // buttons that StartRectangle hid.
                _rectanglesState.SetStartPoint(null);
                _rectanglesState.SetEndPoint(null);
                Toolbar.EraserButton.Visibility = Visibility.Visible;
                Toolbar.TextButton.Visibility = Visibility.Visible;
                Log.Information(StringTable.bmt(-1893420189));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893420261));
                ShowError(StringTable.bmt(-1893420089));
            }
        }

        /// <summary>
        /// Records the first corner and hides the eraser and text buttons until the rectangle is
        /// finished or cancelled.
        /// </summary>
        private void StartRectangle(MouseButtonEventArgs e)
        {
            try
            {
                _rectanglesState.SetStartPoint(e.GetPosition(DrawingCanvas));
                Toolbar.EraserButton.Visibility = Visibility.Hidden;
                Toolbar.TextButton.Visibility = Visibility.Hidden;
                Log.Information(StringTable.bmt(-1893417954), _rectanglesState.GetStartPoint());
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893417766));
                ShowError(StringTable.bmt(-1893417852));
            }
        }

        private void SlopeTool_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _slopeTool?.HandleMouseDown(sender, e);
        }

        /// <summary>
        /// Marking the click handled stops the bubbling click from reaching canvas handlers that
        /// skip handled events. With the Rectangle tool active, a click on an existing rectangle
        /// therefore toggles its resize instead of also starting a new rectangle.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Rectangle rectangle = (Rectangle)sender;
            Point position = e.GetPosition(DrawingCanvas);
            if (Toolbar.GetTool() == ToolEnum.Eraser)
            {
                EraseRectangle(rectangle);
            }
            else if (Toolbar.GetTool() == ToolEnum.Rectangle)
            {
                ToggleRectangleResize(position, rectangle);
            }
            e.Handled = true;
        }

        /// <summary>
        /// The first click on a rectangle selects it for resizing. SnapHelper picks which handle
        /// lies within 10 units of the press, and the rectangle is restyled to the toolbar's
        /// current colour and LineWidth if they differ. The next rectangle click, on any rectangle,
        /// ends the resize and records one undoable modification.
        /// </summary>
        private void ToggleRectangleResize(Point position, Rectangle rectangle)
        {
            try
            {
                if (_rectanglesState.GetEditingRectangle() == null)
                {
                    _rectanglesState.SetEditingRectangle(rectangle);
                    _rectanglesState.SetHandle(SnapHelper.GetHandleAt(position, rectangle, 10));
                    // The snapshot is taken before the restyle below, so undoing the edit restores
                    // the old colour and thickness as well as the old size.
                    _rectangleSnapshot = RectangleSnapshot.Capture(rectangle);
                    bool restyled = false;
                    Color? strokeColor = (rectangle.Stroke as SolidColorBrush)?.Color;
                    // Only solid-colour strokes are compared. A stroke of any other brush type
                    // yields null here and is left unchanged.
                    if (strokeColor.HasValue && strokeColor.Value != Toolbar.GetColor())
                    {
                        rectangle.Stroke = new SolidColorBrush(Toolbar.GetColor());
                        restyled = true;
                    }
                    if (Math.Abs(rectangle.StrokeThickness - LineWidth) > 0.01)
                    {
                        rectangle.StrokeThickness = LineWidth;
                        restyled = true;
                    }
                    Log.Information(StringTable.bmt(-1893402098), position, restyled);
                }
                else
                {
                    // Records the edit against the snapshot from the first click and drops the
                    // snapshot, so it cannot be recorded twice.
                    if (_rectangleSnapshot != null && _rectanglesState.GetEditingRectangle() != null)
                    {
                        _undoManager?.RecordModification(_rectanglesState.GetEditingRectangle(), ToolEnum.Rectangle, _rectangleSnapshot);
                        _rectangleSnapshot = null;
                    }
                    _rectanglesState.SetEditingRectangle(null);
                    _rectanglesState.SetHandle(RectangleEnum.None);
                    Log.Information(StringTable.bmt(-1893420595));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893420567));
                ShowError(StringTable.bmt(-1893420651));
            }
        }

        /// <summary>
        /// Records the erase before removing the rectangle; undo reattaches it through
        /// ReattachRectangle.
        /// </summary>
        private void EraseRectangle(Rectangle rectangle)
        {
            try
            {
                if (rectangle == null)
                {
                    return;
                }
                _undoManager?.RecordAction(() => ReattachRectangle(rectangle), () => DetachRectangle(rectangle), ToolEnum.Rectangle);
                rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
                DrawingCanvas.Children.Remove(rectangle);
                GetMovableRectangles().Remove(rectangle);
                Log.Information(StringTable.bmt(-1893420935));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893421037));
                ShowError(StringTable.bmt(-1893420844));
            }
        }

        /// <summary>
        /// Used by undo and redo. Each step checks first, so running it on a rectangle already off
        /// the canvas does no harm.
        /// </summary>
        private void DetachRectangle(Rectangle rectangle)
        {
            rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            if (DrawingCanvas.Children.Contains(rectangle))
            {
                DrawingCanvas.Children.Remove(rectangle);
            }
            GetMovableRectangles().Remove(rectangle);
        }

        private void ReattachRectangle(Rectangle rectangle)
        {
            if (!DrawingCanvas.Children.Contains(rectangle))
            {
                DrawingCanvas.Children.Add(rectangle);
            }
            if (!GetMovableRectangles().Contains(rectangle))
            {
                GetMovableRectangles().Add(rectangle);
            }
            // Removing the handler before adding it leaves exactly one subscription, even if the
            // rectangle was never detached, because removing a handler that is not attached has no
            // effect.
            rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            rectangle.MouseLeftButtonDown += Rectangle_MouseLeftButtonDown;
        }

        /// <summary>
        /// Suppresses the context menu on the edge strips. It also suppresses it while a slope line
        /// is being drawn, and when a toolbar tool is active, in which case the press cancels that
        /// tool instead. The clear menu therefore opens only with no tool active.
        /// </summary>
        private void Canvas_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is Canvas canvas)
            {
                Point position = Mouse.GetPosition(canvas);
                bool onLeftLock = position.X <= 10;
                bool onBottomLock = position.Y >= canvas.ActualHeight - 10;
                if (onLeftLock || onBottomLock)
                {
                    e.Handled = true;
                    return;
                }
            }

            // Drops the unfinished slope line. The code then goes on to the tool check below, so
            // an active tool is also cancelled on the same press.
            if (GetCurrentMode() == ModeEnum.SlopeAngle && _drawingSlopeLine)
            {
                e.Handled = true;
                if (DrawingCanvas.Children.Contains(_currentLine))
                {
                    DrawingCanvas.Children.Remove(_currentLine);
                }
                _drawingSlopeLine = false;
            }

            if (Toolbar.GetTool() != ToolEnum.None)
            {
                CancelCurrentTool();
                e.Handled = true;
            }
        }

        private void CanvasContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                BuildContextMenu();
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893402324));
            }
        }

        /// <summary>
        /// Rebuilds the menu on each open, with a single item that clears the canvas.
        /// </summary>
        private void BuildContextMenu()
        {
            CanvasContextMenu.Items.Clear();
            MenuItem clearItem = new MenuItem { Header = StringTable.bmt(-1893402129) };
            clearItem.Click += ClearAll_Click;
            CanvasContextMenu.Items.Add(clearItem);
        }

        /// <summary>
        /// Runs the mode-specific move handler, either slope preview and dragging or guide
        /// movement, and then always runs the toolbar tool's move handling.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Point position = e.GetPosition(DrawingCanvas);
                ModeEnum mode = GetCurrentMode();
                if (mode != ModeEnum.InCylinder)
                {
                    if (mode == ModeEnum.SlopeAngle)
                    {
                        UpdateSlopePreview(position);
                        // A selected slope line follows the pointer only when the slope tool also
                        // reports the line it selected.
                        if (_slopeTool?.IsLineSelected() ?? false)
                        {
                            if (_slopeTool?.GetSelectedLine() != null)
                            {
                                _slopeTool.MoveSelectedLine(position);
                            }
                        }
                    }
                }
                else
                {
                    _guideTool?.HandleMouseMove(e, position, DrawingCanvas, Toolbar);
                }
                HandleToolMove(position);
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893402113));
                ShowError(StringTable.bmt(-1893402184));
            }
        }

        private void UpdateSlopePreview(Point position)
        {
            _slopeTool?.UpdatePreview(position);
        }

        /// <summary>
        /// A text drag in progress takes the move and stops the toolbar tool from also reacting to
        /// it.
        /// </summary>
        private void HandleToolMove(Point position)
        {
            try
            {
                if (_textTool?.IsDragging() ?? false)
                {
                    _textTool.MoveTo(position);
                    return;
                }

                switch (Toolbar.GetTool())
                {
                    case ToolEnum.Pen:
                        _penTool.ContinueStroke(position);
                        break;
                    case ToolEnum.Rectangle:
                        HandleRectangleMove(position);
                        break;
                    case ToolEnum.Line:
                        _lineTool.UpdatePreview(position);
                        break;
                    case ToolEnum.Arrow:
                        _arrowTool.UpdatePreview(position);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893402622));
                ShowError(StringTable.bmt(-1893402184));
            }
        }

        /// <summary>
        /// A half-drawn rectangle shows a preview; otherwise, a rectangle selected for resizing
        /// follows the grabbed handle.
        /// </summary>
        private void HandleRectangleMove(Point position)
        {
            if (_rectanglesState.GetStartPoint().HasValue && !_rectanglesState.GetEndPoint().HasValue)
            {
                UpdateRectanglePreview(position);
                return;
            }
            if (_rectanglesState.GetEditingRectangle() != null)
            {
                ResizeRectangle(position);
            }
        }

        private void ResizeRectangle(Point position)
        {
            try
            {
                Rectangle rectangle = _rectanglesState.GetEditingRectangle();
                if (rectangle == null)
                {
                    return;
                }
                // A rectangle taken off the canvas (by undo or clear) is no longer being resized.
                if (!DrawingCanvas.Children.Contains(rectangle))
                {
                    _rectanglesState.SetEditingRectangle(null);
                    _rectanglesState.SetHandle(RectangleEnum.None);
                    return;
                }
                // Re-adding the rectangle below appends it to the canvas children, which also
                // brings it to the top of the drawing order.
                DrawingCanvas.Children.Remove(rectangle);

                double top = Canvas.GetTop(rectangle);
                double left = Canvas.GetLeft(rectangle);
                // Uses the rendered size, which is the size from the last layout pass.
                double height = rectangle.ActualHeight;
                double width = rectangle.ActualWidth;
                double bottom = top + height;
                double right = left + width;
                RectangleEnum handle = _rectanglesState.GetHandle();

                // A top handle moves the top edge only while the pointer stays above the bottom
                // edge. For example, with top 100 and height 50 (bottom 150), a pointer at Y 80
                // gives top 80 and height 70, while a pointer at Y 160 changes nothing.
                if (handle == RectangleEnum.Top || handle == RectangleEnum.TopLeft || handle == RectangleEnum.TopRight)
                {
                    if (bottom > position.Y)
                    {
                        height += top - position.Y;
                        top = position.Y;
                    }
                }
                // A bottom handle sets the height from the fixed top edge while the pointer is
                // below it. For example, with top 100 and the pointer at Y 180, the height becomes
                // 80.
                if (handle == RectangleEnum.Bottom || handle == RectangleEnum.BottomLeft || handle == RectangleEnum.BottomRight)
                {
                    if (top < position.Y)
                    {
                        height = position.Y - top;
                    }
                }
                // Left and right handles follow the same rules horizontally. Corner handles match
                // one vertical rule and one horizontal rule.
                if (handle == RectangleEnum.Left || handle == RectangleEnum.TopLeft || handle == RectangleEnum.BottomLeft)
                {
                    if (right > position.X)
                    {
                        width += left - position.X;
                        left = position.X;
                    }
                }
                if (handle == RectangleEnum.Right || handle == RectangleEnum.TopRight || handle == RectangleEnum.BottomRight)
                {
                    if (left < position.X)
                    {
                        width = position.X - left;
                    }
                }

                rectangle.Width = width;
                rectangle.Height = height;
                Canvas.SetTop(rectangle, top);
                Canvas.SetLeft(rectangle, left);
                DrawingCanvas.Children.Add(rectangle);
                Log.Information(StringTable.bmt(-1893420483), width, height);
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893420409));
                ShowError(StringTable.bmt(-1893420727));
            }
        }

        /// <summary>
        /// Sizes the preview from the start point and the pointer, in whichever direction the
        /// pointer lies. It removes and re-adds the preview so it stays on top of other drawings.
        /// </summary>
        private void UpdateRectanglePreview(Point position)
        {
            try
            {
                if (!_rectanglesState.GetStartPoint().HasValue)
                {
                    return;
                }
                Rectangle preview = _rectanglesState.GetPreviewRectangle();
                Point start = _rectanglesState.GetStartPoint().Value;
                if (DrawingCanvas.Children.Contains(preview))
                {
                    DrawingCanvas.Children.Remove(preview);
                }
                preview.Stroke = RenderHelper.CreateBrush(Toolbar.GetColor());
                preview.StrokeThickness = LineWidth;
                preview.Width = Math.Abs(position.X - start.X);
                preview.Height = Math.Abs(position.Y - start.Y);
                Canvas.SetTop(preview, Math.Min(position.Y, start.Y));
                Canvas.SetLeft(preview, Math.Min(position.X, start.X));
                DrawingCanvas.Children.Add(preview);
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893420116));
                ShowError(StringTable.bmt(-1893420434));
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            ClearCanvas();
        }

        /// <summary>
        /// First the tools clear their own elements and state, then local drawing state and
        /// collections are reset. After that, the image, the edge strips and one dashed guide are
        /// noted, the canvas is emptied, and those elements are put back. Undo history is then
        /// cleared, so no recorded action refers to removed elements.
        /// </summary>
        private void ClearCanvas()
        {
            try
            {
                ClearTextTool();
                ClearGuides();
                DetachRectangleHandlers();
                _guideTool?.ClearCanvas(DrawingCanvas);
                _penTool?.Clear();
                _lineTool?.Clear();
                _highlightTool?.Clear();
                _textTool?.Clear();
                _arrowTool?.Clear();
                _slopeTool?.Clear();
                ResetDrawingState();
                ClearCollections();

                List<UIElement> keep = new List<UIElement>();
                // If an image load is replacing an image that is already being edited,
                // _editingImage is already the new image even though it is not on the canvas yet.
                // It is still inserted here, and LoadImage then skips adding it again.
                if (EditingImage && _editingImage != null)
                {
                    keep.Add(_editingImage);
                }
                if (_leftLock != null)
                {
                    keep.Add(_leftLock);
                }
                if (_bottomLock != null)
                {
                    keep.Add(_bottomLock);
                }
                // Matches a rectangle with the shared Brushes.Gray instance as its stroke, a
                // non-empty dash pattern, and hit testing off. Only the first match is kept.
                Rectangle dashedGuide = DrawingCanvas.Children.OfType<Rectangle>().FirstOrDefault(r =>
                    r.Stroke == Brushes.Gray && r.StrokeDashArray != null && r.StrokeDashArray.Count > 0 && !r.IsHitTestVisible);
                if (dashedGuide != null)
                {
                    keep.Add(dashedGuide);
                }

                // Trace of the re-insertion: the image goes in at index 0, then the left strip at
                // 0, then the bottom strip at 0, and the dashed guide is appended. The result is
                // [bottom strip, left strip, image, guide], with the charts added after it.
                DrawingCanvas.Children.Clear();
                foreach (UIElement element in keep)
                {
                    if (element == _editingImage)
                    {
                        DrawingCanvas.Children.Insert(0, element);
                    }
                    else if (element == _leftLock || element == _bottomLock)
                    {
                        DrawingCanvas.Children.Insert(0, element);
                    }
                    else
                    {
                        DrawingCanvas.Children.Add(element);
                    }
                }

                if (_pistonChart != null)
                {
                    DrawingCanvas.Children.Add(_pistonChart);
                }
                if (_phaseRuler != null)
                {
                    DrawingCanvas.Children.Add(_phaseRuler);
                }
                _undoManager?.ClearHistory();
                // Resizes the kept strips to the current canvas size.
                UpdateLockStrips();
                Log.Information(StringTable.bmt(-1893402425));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893402469));
                ShowError(StringTable.bmt(-1893400754));
            }
        }

        private void ClearTextTool()
        {
            _textTool.RemoveAll();
        }

        private void ClearGuides()
        {
            _guideTool?.Detach();
            _slopeTool?.Detach();
        }

        /// <summary>
        /// Unhooks the click handler from tracked rectangles, from the preview, and from any
        /// rectangle still on the canvas. Rectangles that never had the handler are unaffected.
        /// </summary>
        private void DetachRectangleHandlers()
        {
            foreach (Rectangle rectangle in GetMovableRectangles())
            {
                rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            }
            if (_rectanglesState.GetPreviewRectangle() != null)
            {
                _rectanglesState.GetPreviewRectangle().MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            }
            foreach (Rectangle rectangle in DrawingCanvas.Children.OfType<Rectangle>())
            {
                rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            }
        }

        /// <summary>
        /// Leaves the rectangle being resized untouched. ResizeRectangle drops that edit once it
        /// finds the rectangle off the canvas.
        /// </summary>
        private void ResetDrawingState()
        {
            _guideTool?.ResetState();
            _drawingSlopeLine = false;
            _rectanglesState.SetStartPoint(null);
            _rectanglesState.SetEndPoint(null);
        }

        private void ClearCollections()
        {
            _guideTool?.ClearPoints();
            _viewport?.Clear();
            _movablePointers.Clear();
            GetMovableRectangles().Clear();
        }

        /// <summary>
        /// While an image is being edited, Yes saves it (asking for a path if it has none), No
        /// discards it, and Cancel keeps the window open. A save with no path chosen, or one that
        /// fails, stops the close.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (EditingImage)
            {
                switch (MessageBox.Show(StringTable.bmt(-1893400802), StringTable.bmt(-1893400615), MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                {
                    case MessageBoxResult.Yes:
                        // With no stored path, a save dialog picks one. Cancelling the dialog
                        // leaves the path empty, and the check below then stops the close.
                        if (string.IsNullOrEmpty(GetImagePath()))
                        {
                            SaveFileDialog dialog = new SaveFileDialog
                            {
                                Filter = StringTable.bmt(-1893400596),
                                Title = StringTable.bmt(-1893400586),
                                FileName = StringTable.bmt(-1893400697)
                            };
                            if (dialog.ShowDialog() == true)
                            {
                                SetImagePath(dialog.FileName);
                            }
                        }
                        if (string.IsNullOrEmpty(GetImagePath()))
                        {
                            ShowError(StringTable.bmt(-1893400659));
                            Log.Warning(StringTable.bmt(-1893401008));
                            return;
                        }
                        SaveEditedImage();
                        // SaveEditedImage sets EditingImage to false only after a successful save,
                        // so a failed save keeps the window open.
                        if (EditingImage)
                        {
                            return;
                        }
                        break;
                    case MessageBoxResult.No:
                        // Discards the edit; closing goes ahead without saving.
                        EditingImage = false;
                        break;
                    case MessageBoxResult.Cancel:
                        return;
                }
            }
            _requestCloseApp?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing but show an error unless LicenseService2.td returns true for both
        /// FeatureFlag.SlopeAngle and FeatureFlag.InCylinder. Switching to a different mode other
        /// than None clears the canvas and hides overlays and the piston chart. Switching to None,
        /// or back to the current mode, keeps the drawing. For example, InCylinder, then None, then
        /// InCylinder keeps everything, because _lastMode stays InCylinder.
        /// </summary>
        private void SwitchMode(ModeEnum mode)
        {
            if (!LicenseService2.td(FeatureFlag.SlopeAngle) || !LicenseService2.td(FeatureFlag.InCylinder))
            {
                ShowError(StringTable.bmt(-1893401277));
                return;
            }
            try
            {
                if (mode != ModeEnum.None && mode != _lastMode)
                {
                    ClearCanvas();
                    Overlay.HideAllControls();
                    HidePistonChart();
                }
                ApplyMode(mode);
                if (mode != ModeEnum.None)
                {
                    _lastMode = mode;
                }
                RaisePropertyChanged(StringTable.bmt(-1893407577));
                Log.Information(StringTable.bmt(-1893401326), GetCurrentMode());
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893401283), mode);
                ShowError(string.Format(StringTable.bmt(-1893401115), mode));
            }
        }

        /// <summary>
        /// Collapses the chart but leaves it on the canvas, so showing it again keeps its position.
        /// </summary>
        private void HidePistonChart()
        {
            if (_pistonChart != null)
            {
                _pistonChart.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Creates the chart once at 700 high. When the phase ruler exists, the chart takes its
        /// width and left position from RenderHelper.GetPhaseRulerPlacement; otherwise it is 1000
        /// wide and centred. For example, on a 1400 by 900 canvas it sits at left 200 and top 100.
        /// </summary>
        private void ShowPistonChart()
        {
            int defaultWidth = 1000;
            int height = 700;
            if (_pistonChart == null)
            {
                if (_phaseRuler != null)
                {
                    var bounds = RenderHelper.GetPhaseRulerPlacement(_phaseRuler);
                    double width = bounds.Item1;
                    double left = bounds.Item4;
                    _pistonChart = new FiringOrderControl { Width = width, Height = height };
                    Canvas.SetLeft(_pistonChart, left);
                    Canvas.SetTop(_pistonChart, (DrawingCanvas.ActualHeight - height) / 2);
                }
                else
                {
                    _pistonChart = new FiringOrderControl { Width = defaultWidth, Height = height };
                    Canvas.SetLeft(_pistonChart, (DrawingCanvas.ActualWidth - defaultWidth) / 2);
                    Canvas.SetTop(_pistonChart, (DrawingCanvas.ActualHeight - height) / 2);
                }
            }
            if (!DrawingCanvas.Children.Contains(_pistonChart))
            {
                DrawingCanvas.Children.Add(_pistonChart);
            }
            _pistonChart.Visibility = Visibility.Visible;
            // Pushes the overlay's parameters once the chart is visible.
            Overlay.PushParametersToModel();
        }

        /// <summary>
        /// Mirrors ShowPistonChart at 250 high, taking its width and left position from the piston
        /// chart when there is one. For example, on a 900-high canvas the top is 325.
        /// </summary>
        private void ShowPhaseRuler()
        {
            if (_phaseRuler == null)
            {
                int defaultWidth = 1000;
                int height = 250;
                if (_pistonChart != null)
                {
                    var bounds = RenderHelper.GetPistonChartPlacement(_pistonChart);
                    double width = bounds.Item1;
                    double left = bounds.Item4;
                    _phaseRuler = new PhaseRuler { Width = width, Height = height };
                    Canvas.SetLeft(_phaseRuler, left);
                    Canvas.SetTop(_phaseRuler, (DrawingCanvas.ActualHeight - height) / 2);
                }
                else
                {
                    _phaseRuler = new PhaseRuler { Width = defaultWidth, Height = height };
                    Canvas.SetLeft(_phaseRuler, (DrawingCanvas.ActualWidth - defaultWidth) / 2);
                    Canvas.SetTop(_phaseRuler, (DrawingCanvas.ActualHeight - height) / 2);
                }
            }
            if (!DrawingCanvas.Children.Contains(_phaseRuler))
            {
                DrawingCanvas.Children.Add(_phaseRuler);
            }
            _phaseRuler.Visibility = Visibility.Visible;
            Overlay.PushParametersToModel();
        }

        private void HidePhaseRuler()
        {
            if (_phaseRuler != null)
            {
                _phaseRuler.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The pen stroke is ended on every left release, whatever tool is active. The guide tool
        /// gets the release only when it reports that it is not dragging.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_guideTool != null && !_guideTool.IsDragging())
            {
                _guideTool.HandleMouseUp();
            }
            _penTool.EndStroke();
        }

        /// <summary>
        /// Escape in SlopeAngle mode drops the line being drawn while _drawingSlopeLine is set.
        /// </summary>
        private void Canvas_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (GetCurrentMode() == ModeEnum.SlopeAngle && _drawingSlopeLine && e.Key == Key.Escape)
                {
                    e.Handled = true;
                    if (DrawingCanvas.Children.Contains(_currentLine))
                    {
                        DrawingCanvas.Children.Remove(_currentLine);
                    }
                    _drawingSlopeLine = false;
                    Log.Information(StringTable.bmt(-1893401156));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893401493));
                ShowError(StringTable.bmt(-1893401566));
            }
        }

        /// <summary>
        /// Creates each edge strip once, so a later Loaded event does not add duplicates. The
        /// strips are half-transparent white with hit testing off, so clicks pass through to the
        /// canvas, whose handlers ignore positions inside them. Inserting at index 0 keeps them
        /// under the drawings.
        /// </summary>
        private void DrawingCanvasEditor_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(sender as Canvas);
            Log.Information(StringTable.bmt(-1893401353));
            if (_leftLock == null)
            {
                _leftLock = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                DrawingCanvas.Children.Insert(0, _leftLock);
                _undoManager?.RegisterElement(_leftLock);
            }
            if (_bottomLock == null)
            {
                _bottomLock = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                DrawingCanvas.Children.Insert(0, _bottomLock);
                _undoManager?.RegisterElement(_bottomLock);
            }
            UpdateLockStrips();
        }

        private void DrawingCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLockStrips();
        }

        /// <summary>
        /// Lays the strips along the edges. For example, on an 800 by 600 canvas the left strip is
        /// 10 by 600 at (0,0) and the bottom strip is 800 by 10 at (0,590).
        /// </summary>
        private void UpdateLockStrips()
        {
            if (_leftLock != null)
            {
                _leftLock.Width = 10;
                _leftLock.Height = DrawingCanvas.ActualHeight;
                Canvas.SetLeft(_leftLock, 0);
                Canvas.SetTop(_leftLock, 0);
            }
            if (_bottomLock != null)
            {
                _bottomLock.Width = DrawingCanvas.ActualWidth;
                _bottomLock.Height = 10;
                Canvas.SetLeft(_bottomLock, 0);
                Canvas.SetTop(_bottomLock, DrawingCanvas.ActualHeight - 10);
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyPinned(!GetIsPinned());
        }

        /// <summary>
        /// Also passed to the toolbar as its tool-chosen callback in InitializeWindow.
        /// </summary>
        private void ApplyPinned(bool pinned)
        {
            SetIsPinned(pinned);
            UpdatePinButton();
        }

        /// <summary>
        /// Starts the firing-order upload and passes the chart kind to the overlay on every change.
        /// At most one of the two charts stays visible, and None hides both together with the
        /// overlay controls.
        /// </summary>
        private void OnChartChanged(ChartKind kind)
        {
            Overlay.StartFiringOrderUpload();
            Overlay.SetChartKind(kind);
            switch (kind)
            {
                case ChartKind.PistonChart:
                    Overlay.ShowAllControls();
                    ShowPistonChart();
                    HidePhaseRuler();
                    Overlay.PushAllValues();
                    return;
                case ChartKind.PhaseRuler:
                    Overlay.ShowAllControls();
                    ShowPhaseRuler();
                    HidePistonChart();
                    Overlay.PushAllValues();
                    return;
                case ChartKind.None:
                    Overlay.HideAllControls();
                    HidePhaseRuler();
                    HidePistonChart();
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The pin button is black while pinned and uses the toolbar's brush while unpinned.
        /// </summary>
        private void UpdatePinButton()
        {
            if (GetIsPinned())
            {
                PinButton.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                PinButton.Foreground = Toolbar.GetBrush();
            }
        }

        private void ScaleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                WindowManager.ApplyScale(comboBox, DrawingCanvas);
            }
        }

        /// <summary>
        /// A missing results window is thrown as InvalidProgramException so that its own catch
        /// shows a specific message. An image being edited is closed without saving, and this
        /// window hides while the results window is shown.
        /// </summary>
        private void ShowResultsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetResultsWindow() == null)
                {
                    throw new InvalidProgramException(StringTable.bmt(-1893401453));
                }
                if (EditingImage)
                {
                    CloseEditedImage();
                }
                WindowLauncher.PlaceWindow(GetResultsWindow());
                Hide();
                GetResultsWindow().Show();
                Log.Information(StringTable.bmt(-1893403831));
            }
            catch (InvalidProgramException ex)
            {
                Log.Error(ex, StringTable.bmt(-1893403804));
                ShowError(StringTable.bmt(-1893403874));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893403679));
                ShowError(StringTable.bmt(-1893403733));
            }
        }

        /// <summary>
        /// Discards the edited image without saving and clears its path.
        /// </summary>
        private void CloseEditedImage()
        {
            if (_editingImage != null)
            {
                DrawingCanvas.Children.Remove(_editingImage);
                _editingImage = null;
            }
            EditingImage = false;
            SetImagePath(null);
            Log.Information(StringTable.bmt(-1893404045));
        }

        /// <summary>
        /// Does nothing for an empty or missing path, and refuses to load while the canvas has no
        /// size yet. The image is fitted inside the canvas and centred, the canvas is cleared, and
        /// then the image is marked as being edited.
        /// </summary>
        internal void LoadImage(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return;
                }

                double canvasWidth = DrawingCanvas.ActualWidth;
                double canvasHeight = DrawingCanvas.ActualHeight;
                if (Math.Abs(canvasWidth) < 0.0001 || Math.Abs(canvasHeight) < 0.0001)
                {
                    ShowError(StringTable.bmt(-1893404132));
                    Log.Warning(StringTable.bmt(-1893403940));
                    return;
                }

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache makes a second
                // load of the same path read the file again rather than reuse a cached copy.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();

                double scaleX = canvasWidth / bitmap.PixelWidth;
                double scaleY = canvasHeight / bitmap.PixelHeight;
                // Uses the smaller scale so the image fits both ways. For example, a 3000 by 1000
                // image on a 1200 by 800 canvas gives scales 0.4 and 0.8, so it becomes 1200 by
                // 400 at left 0 and top 200.
                double scale = Math.Min(scaleX, scaleY);
                _editingImage = new Image
                {
                    Source = bitmap,
                    Width = bitmap.PixelWidth * scale,
                    Height = bitmap.PixelHeight * scale,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Canvas.SetLeft(_editingImage, (canvasWidth - _editingImage.Width) / 2);
                Canvas.SetTop(_editingImage, (canvasHeight - _editingImage.Height) / 2);

                // The canvas is cleared after the image is built. When no image was being edited,
                // the new image is appended at the end, above everything left on the canvas.
                ClearCanvas();
                if (!DrawingCanvas.Children.Contains(_editingImage))
                {
                    DrawingCanvas.Children.Add(_editingImage);
                }
                SetImagePath(path);
                EditingImage = true;
                Log.Information(StringTable.bmt(-1893403998), path);
            }
            catch (FileNotFoundException ex)
            {
                Log.Error(ex, StringTable.bmt(-1893404321), path);
                ShowError(StringTable.bmt(-1893404291));
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, StringTable.bmt(-1893404194), path);
                ShowError(StringTable.bmt(-1893404278));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893404582));
                ShowError(StringTable.bmt(-1893404666));
            }
        }

        /// <summary>
        /// Renders the whole canvas and crops it to the image's bounds, so annotations drawn over
        /// the image are saved and those outside it are not. It uses the first Image found among
        /// the canvas children. EditingImage becomes false only when the save succeeds.
        /// </summary>
        private void SaveEditedImage()
        {
            if (!EditingImage)
            {
                return;
            }
            try
            {
                Image image = DrawingCanvas.Children.OfType<Image>().FirstOrDefault();
                if (image == null)
                {
                    ShowError(StringTable.bmt(-1893404464));
                    Log.Warning(StringTable.bmt(-1893404430));
                    return;
                }

                // At 96 DPI one pixel matches one device-independent unit; a fractional canvas
                // size is truncated, so a width of 1200.6 gives 1200 pixels.
                RenderTargetBitmap renderTarget = new RenderTargetBitmap((int)DrawingCanvas.ActualWidth, (int)DrawingCanvas.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                renderTarget.Render(DrawingCanvas);
                if (!RenderHelper.TryGetImageRect(image, out Int32Rect cropRect))
                {
                    ShowError(StringTable.bmt(-1893404485));
                    Log.Warning(StringTable.bmt(-1893402793));
                    return;
                }

                CroppedBitmap cropped = new CroppedBitmap(renderTarget, cropRect);
                SetExportPath(BitmapSaver.SaveCropped(cropped, GetImagePath()));
                EditingImage = false;
                Log.Information(StringTable.bmt(-1893402625), GetImagePath());
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, StringTable.bmt(-1893402711));
                ShowError(StringTable.bmt(-1893403063));
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.bmt(-1893403009));
                ShowError(StringTable.bmt(-1893403090));
            }
        }

        /// <summary>
        /// Explicit interface event that stores subscribers in the private _propertyChanged
        /// delegate used by RaisePropertyChanged.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { AddPropertyChangedHandler(value); }
            remove { RemovePropertyChangedHandler(value); }
        }

        internal void AddPropertyChangedHandler(PropertyChangedEventHandler handler)
        {
            _propertyChanged += handler;
        }

        internal void RemovePropertyChangedHandler(PropertyChangedEventHandler handler)
        {
            _propertyChanged -= handler;
        }

        internal void RaisePropertyChanged(string propertyName)
        {
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Hands the firing-order upload and canvas clearing to WindowManager.Cleanup, then
            // unhooks the keyboard, mouse, state and toolbar handlers that the constructor
            // attached.
            WindowManager.Cleanup(UploadFiringOrder, ClearCanvas);
            PreviewKeyDown -= MainWindow_PreviewKeyDown;
            DrawingCanvas.PreviewMouseRightButtonDown -= DrawingCanvas_PreviewMouseRightButtonDown;
            DrawingCanvas.MouseMove -= DrawingCanvas_MouseMove;
            StateChanged -= MainWindow_StateChanged;
            Toolbar.RemoveFontSizeChangedHandler(Toolbar_FontSizeChanged);
            Toolbar.RemoveFontChangedHandler(Toolbar_FontChanged);
            Toolbar.RemoveColorChangedHandler(Toolbar_ColorChanged);
            Toolbar.RemoveThicknessChangedHandler(Toolbar_ThicknessChanged);
            Toolbar.RemoveResetRequestedHandler(Toolbar_ResetRequested);
            _undoManager?.Unsubscribe();
            _undoManager?.ClearHistory();
            _editingImage = null;
            Log.Information(StringTable.bmt(-1893402885));
        }

        private void Toolbar_ResetRequested(object sender, EventArgs e)
        {
            _guideTool?.Reset();
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            RotateImage(-90);
        }

        private void RotateRight_Click(object sender, RoutedEventArgs e)
        {
            RotateImage(90);
        }

        /// <summary>
        /// Rotates by quarter turns around the image centre through a RenderTransform, so layout
        /// still uses the unrotated Width and Height. The fit therefore swaps the pixel dimensions
        /// at 90 and 270 degrees. For example, a 3000 by 1000 image on a 1200 by 800 canvas, turned
        /// once, fits 1000 by 3000 at a scale of about 0.267. Its box is about 800 by 267 at left
        /// 200 and top 267, and it shows as about 267 by 800 once rotated.
        /// </summary>
        private void RotateImage(double degrees)
        {
            if (_editingImage == null)
            {
                return;
            }

            RotateTransform rotation = _editingImage.RenderTransform as RotateTransform;
            if (rotation == null)
            {
                rotation = new RotateTransform(0);
                _editingImage.RenderTransform = rotation;
                _editingImage.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            // The C# remainder keeps the sign, so a first left turn stores -90. The absolute value
            // below treats that the same as 90.
            rotation.Angle = (rotation.Angle + degrees) % 360;

            BitmapSource source = _editingImage.Source as BitmapSource;
            if (source == null)
            {
                return;
            }

            double normalizedAngle = Math.Abs(rotation.Angle % 360);
            double tolerance = 0.0001;
            bool quarterTurn = Math.Abs(normalizedAngle - 90) < tolerance || Math.Abs(normalizedAngle - 270) < tolerance;
            double canvasWidth = DrawingCanvas.ActualWidth;
            double canvasHeight = DrawingCanvas.ActualHeight;
            double fitWidth = quarterTurn ? source.PixelHeight : source.PixelWidth;
            double fitHeight = quarterTurn ? source.PixelWidth : source.PixelHeight;
            double scaleX = canvasWidth / fitWidth;
            double scaleY = canvasHeight / fitHeight;
            double scale = Math.Min(scaleX, scaleY);

            _editingImage.Width = source.PixelWidth * scale;
            _editingImage.Height = source.PixelHeight * scale;
            // Updates layout so the new size is applied before the image is recentred.
            _editingImage.UpdateLayout();
            DrawingCanvas.UpdateLayout();
            Canvas.SetLeft(_editingImage, (canvasWidth - _editingImage.Width) / 2);
            Canvas.SetTop(_editingImage, (canvasHeight - _editingImage.Height) / 2);
            Log.Information(StringTable.bmt(-1893403003), rotation.Angle);
        }

        /// <summary>
        /// Shows a modal error box with a fixed title from the string table.
        /// </summary>
        private static void ShowError(string message)
        {
            MessageBox.Show(message, StringTable.bmt(-1893456725), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Switches to InCylinder mode, which clears the canvas if that mode was not already the
        /// last mode set, then loads the image. It then clears the path that LoadImage stored, so
        /// saving on close asks for a new file name instead of overwriting the opened file.
        /// </summary>
        internal void OpenImageForEditing(string path)
        {
            SwitchMode(ModeEnum.InCylinder);
            LoadImage(path);
            SetImagePath(null);
            Log.Information(StringTable.bmt(-1893402947), path);
        }

        /// <summary>
        /// The callback runs while this window is hidden, and the window is shown again once the
        /// callback returns.
        /// </summary>
        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            ShowLicenseWindow?.Invoke();
            Show();
        }

        /// <summary>
        /// Ctrl+Z and Ctrl+Y first cancel an edit in progress and only undo or redo when there is
        /// none (Ctrl+Y keeps a picked-up slope measurement); Escape does the same but leaves slope
        /// edits alone.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The mask test passes whenever Control is among the held modifiers, so Ctrl+Shift+Z
            // also counts as undo.
            bool controlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            if (e.Key == Key.Z && controlPressed)
            {
                if (!TryCancelPendingEdit(true))
                {
                    _undoManager?.Undo();
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Y && controlPressed)
            {
                // The short-circuit skips TryCancelPendingEdit when a slope line is selected, so
                // redo runs and the selected line is not deleted.
                if ((_slopeTool?.IsLineSelected() ?? false) || !TryCancelPendingEdit(true))
                {
                    _undoManager?.Redo();
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (!TryCancelPendingEdit(false))
                {
                    CancelCurrentTool();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels at most one pending edit, in this order: text being edited, text being dragged,
        /// then in SlopeAngle mode a selected slope line followed by a slope line being drawn (only
        /// when includeSlope is true), then in InCylinder mode a guide drag followed by a pending
        /// guide point. It returns false when nothing was cancelled.
        /// </summary>
        private bool TryCancelPendingEdit(bool includeSlope)
        {
            if (_textTool?.IsEditing() ?? false)
            {
                _textTool.Cancel();
                return true;
            }
            if (_textTool?.IsDragging() ?? false)
            {
                _textTool.Cancel();
                return true;
            }
            if (includeSlope && GetCurrentMode() == ModeEnum.SlopeAngle)
            {
                if (_slopeTool?.IsLineSelected() ?? false)
                {
                    _slopeTool.DeleteSelectedLine();
                    return true;
                }
                if (_slopeTool?.IsDrawing() ?? false)
                {
                    _slopeTool.CancelCurrentLine();
                    return true;
                }
            }
            if (GetCurrentMode() == ModeEnum.InCylinder)
            {
                if (_guideTool?.IsDragging() ?? false)
                {
                    _guideTool.CancelDrag();
                    return true;
                }
                if (_guideTool?.HasPendingPoint() ?? false)
                {
                    _guideTool.RemovePendingPoint();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs before the bubbling right-button handlers. Each press undoes one step: a slope line
        /// being drawn, then a pending guide point, then the active tool. Marking the press handled
        /// keeps the viewport's MouseRightButtonDown handler from seeing it. Presses on the edge
        /// strips are left alone.
        /// </summary>
        private void DrawingCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = sender as Canvas;
            Point position = e.GetPosition(canvas);
            bool onLeftLock = position.X <= 10;
            bool onBottomLock = position.Y >= canvas.ActualHeight - 10;
            if (onLeftLock || onBottomLock)
            {
                return;
            }

            if (GetCurrentMode() == ModeEnum.SlopeAngle && (_slopeTool?.IsDrawing() ?? false))
            {
                _slopeTool.CancelCurrentLine();
                e.Handled = true;
                return;
            }
            if (GetCurrentMode() == ModeEnum.InCylinder && (_guideTool?.HasPendingPoint() ?? false))
            {
                _guideTool.RemovePendingPoint();
                e.Handled = true;
                return;
            }
            if (Toolbar.GetTool() != ToolEnum.None)
            {
                CancelCurrentTool();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels the transient state of every tool, whichever one is active. For the Rectangle
        /// tool it aborts a half-drawn rectangle, removing the preview and restoring the hidden
        /// buttons, or otherwise ends the current resize selection. It then sets the toolbar to no
        /// tool.
        /// </summary>
        private void CancelCurrentTool()
        {
            _penTool?.CancelStroke();
            _lineTool?.CancelPreview();
            _arrowTool?.CancelPreview();
            _textTool?.Cancel();
            _slopeTool?.CancelCurrentLine();
            if (Toolbar.GetTool() == ToolEnum.Rectangle)
            {
                if (_rectanglesState.GetStartPoint().HasValue && !_rectanglesState.GetEndPoint().HasValue)
                {
                    if (DrawingCanvas.Children.Contains(_rectanglesState.GetPreviewRectangle()))
                    {
                        DrawingCanvas.Children.Remove(_rectanglesState.GetPreviewRectangle());
                    }
                    _rectanglesState.SetStartPoint(null);
                    Toolbar.EraserButton.Visibility = Visibility.Visible;
                    Toolbar.TextButton.Visibility = Visibility.Visible;
                }
                else
                {
                    _rectanglesState.SetEditingRectangle(null);
                    _rectanglesState.SetHandle(RectangleEnum.None);
                }
            }
            Toolbar.SetTool(ToolEnum.None);
            Toolbar.UpdateToolButtons();
        }

        private void DrawingCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _viewport?.HandleMouseRightButtonDown(sender, e);
        }

        /// <summary>
        /// Re-pins the window after the viewport reports a change.
        /// </summary>
        private void OnViewportChanged()
        {
            ApplyPinned(true);
            UpdatePinButton();
        }

        private void DrawingCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            _viewport?.HandleMouseMove(sender, e);
        }

        private void DrawingCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _viewport?.HandleMouseUp(sender, e);
        }

        private void Toolbar_FontSizeChanged(object sender, int size)
        {
            _textTool?.SetFontSize(size);
            Log.Debug(StringTable.bmt(-1893403266), size);
        }

        private void Toolbar_FontChanged(object sender, FontFamily font)
        {
            _textTool?.SetFontFamily(font);
            Log.Debug(StringTable.bmt(-1893403375), font.Source);
        }

        private void Toolbar_ColorChanged(object sender, Color color)
        {
            _textTool?.SetColor(color);
            Log.Debug(StringTable.bmt(-1893403188), color);
        }

        private void Toolbar_ThicknessChanged(object sender, double thickness)
        {
            // Goes through the LineWidth setter, so a thickness of 20 is stored as 14 and tiny
            // changes are ignored.
            LineWidth = thickness;
            Log.Debug(StringTable.bmt(-1893403156), thickness);
        }

        /// <summary>
        /// Read from LicenseService2.td each time it is accessed. The tooltip is null while the
        /// feature is enabled, so no tooltip shows.
        /// </summary>
        public bool IsOverlaysEnabled => LicenseService2.td(FeatureFlag.Overlays);

        public string OverlaysToolTip => IsOverlaysEnabled ? null : StringTable.bmt(-1893403239);

        /// <summary>
        /// Both report false when there is no undo manager.
        /// </summary>
        public bool CanUndo => _undoManager?.CanUndo ?? false;

        public bool CanRedo => _undoManager?.CanRedo ?? false;

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            _undoManager?.Undo();
        }

        private void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            _undoManager?.Redo();
        }

        /// <summary>
        /// Re-raises two specific property names from the undo manager under the same names on this
        /// window, so the window's bindings are notified. Other names are ignored.
        /// </summary>
        private void UndoManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StringTable.bmt(-1893429833))
            {
                RaisePropertyChanged(StringTable.bmt(-1893429833));
                return;
            }
            if (e.PropertyName == StringTable.bmt(-1893430207))
            {
                RaisePropertyChanged(StringTable.bmt(-1893430207));
            }
        }

        private void ShowToolbar()
        {
            Toolbar.Visibility = Visibility.Visible;
            Log.Debug(StringTable.bmt(-1893403527));
        }

        private FiringOrderControl GetPistonChart()
        {
            return _pistonChart;
        }

        private PhaseRuler GetPhaseRuler()
        {
            return _phaseRuler;
        }

        /// <summary>
        /// Passed to WindowManager.Cleanup when the window closes.
        /// </summary>
        private void UploadFiringOrder()
        {
            Overlay.StartFiringOrderUpload();
        }
    }
}
