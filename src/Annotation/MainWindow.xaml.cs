/*
 * Hosts the main drawing surface, a canvas where the user draws rectangles, pen strokes, lines,
 * arrows, text, slope lines and cylinder overlays, optionally over a loaded calibration image. The
 * constructor builds each tool around the same canvas, toolbar and UndoHistory. Mouse and key
 * handlers then route input first by the current mode (InCylinder or SlopeAngle) and then by the
 * toolbar's selected tool. Rectangles are kept by this class through rectangleState and the
 * rectangles list, while the other shapes live inside their tools. ResetCanvas is the shared wipe
 * used by mode changes, image loading and the context menu. It clears every tool and the undo
 * history but keeps the margin strips, the image while it is being edited, and the charts.
 */
#pragma warning disable CS1591

#region Using

using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

#endregion

namespace Annotation {

    internal sealed partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Read only by DrawingCanvas_KeyDown and DrawingCanvas_ContextMenuOpening, which use it
        /// with currentLine to drop an unfinished slope-angle line, and set back to false by them
        /// and by ResetDrawingState.
        /// </summary>
        private bool isDrawingLine;

        /// <summary>
        /// Raised by CloseButton_Click once any unsaved-image prompt is settled; callers subscribe
        /// through AddCloseRequested and RemoveCloseRequested, so closing the window is left to
        /// them.
        /// </summary>
        private System.EventHandler closeRequested;

        /// <summary>
        /// True while the window is in its fake-maximized state; while it is true
        /// RootWindow_MouseLeftButtonDown won't drag the window, and UpdateCollapseButton paints
        /// the collapse button black.
        /// </summary>
        private bool isFakeMaximized;

        /// <summary>
        /// The last non-None mode passed to ChangeMode. A request for any other non-None mode
        /// resets the canvas; switching to None never updates it, so coming back from None to the
        /// same mode keeps the drawing.
        /// </summary>
        private ScopemateShared.Models.ModeEnum previousMode;

        /// <summary>
        /// The slope line picked up for moving, held as its line, its label and its two end
        /// ellipses, in the same tuple shape as the entries of slopeLines.
        /// </summary>
        private Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse> selectedSlopeLine;

        /// <summary>
        /// Stroke style captured when a rectangle edit begins; ToggleRectangleEditing hands it to
        /// the undo history when the edit ends and then clears it, so each edit is recorded once.
        /// </summary>
        private RectangleStyle styleBeforeEdit;

        /// <summary>
        /// The image added by LoadImage. ResetCanvas keeps it only while EditingImage is true, and
        /// RotateImage, SaveEditedImage and DeleteCalibrationImage all work on this one reference.
        /// </summary>
        private System.Windows.Controls.Image calibrationImage;

        private bool editingImage;

        private System.Func<bool> showLicenseWindow;

        private SecondaryWindow secondaryWindow;

        private System.Func<SecondaryWindow> secondaryWindowFactory;

        /// <summary>
        /// Path of the loaded image and the file that SaveEditedImage writes through BitmapTools.
        /// OpenImage and DeleteCalibrationImage set it to null, which makes the close prompt ask
        /// for a save location.
        /// </summary>
        private string imagePath;

        /// <summary>
        /// Holds whatever path BitmapTools.SaveCropped returns after a successful save.
        /// </summary>
        private string fallbackPath;

        /// <summary>
        /// Half-transparent strips along the left and bottom canvas edges, 10 pixels deep. The
        /// left-click, right-click and context-menu handlers ignore clicks inside these same
        /// 10-pixel bands.
        /// </summary>
        private System.Windows.Shapes.Rectangle leftStrip;

        private System.Windows.Shapes.Rectangle bottomStrip;

        /// <summary>
        /// Created on first show and then kept for the window's life. Hiding only changes
        /// Visibility, and ResetCanvas adds both back to the canvas after clearing it.
        /// </summary>
        private PistonChartView pistonChart;

        private PhaseRulerView phaseRuler;

        /// <summary>
        /// Null unless the Cylinder module is activated when the window is built, which is why
        /// every use goes through a null check.
        /// </summary>
        private OverlayTool overlayTool;

        private LineTool lineTool;

        private MeasureTool measureTool;

        private PenTool penTool;

        private TextTool textTool;

        private SlopeTool slopeTool;

        private SelectionTool selectionTool;

        private ArrowTool arrowTool;

        /// <summary>
        /// Shared by every tool that records undo steps; ResetCanvas and OnClosed clear its
        /// history.
        /// </summary>
        private UndoHistory undoHistory;

        private System.ComponentModel.PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Every slope line known to this class, as line, label and two end ellipses;
        /// EraseSlopeLabel looks up an entry by its label, the second item.
        /// </summary>
        private readonly System.Collections.Generic.List<Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse>> slopeLines = new System.Collections.Generic.List<Tuple<System.Windows.Shapes.Line,System.Windows.Controls.TextBlock,System.Windows.Shapes.Ellipse,System.Windows.Shapes.Ellipse>>();

        private ScopemateShared.Models.ModeEnum currentMode = ScopemateShared.Models.ModeEnum.None;

        /// <summary>
        /// Finished rectangles drawn by this class. Each one has Rectangle_MouseLeftButtonDown
        /// attached while it is on the canvas, and undo and redo keep this list and the canvas in
        /// step.
        /// </summary>
        private readonly System.Collections.Generic.List<Rectangle> rectangles = new System.Collections.Generic.List<Rectangle>();

        /// <summary>
        /// Holds the start and end points of a rectangle being drawn, the preview rectangle shown
        /// while dragging, and the rectangle and handle currently being resized.
        /// </summary>
        private readonly RectangleDrawState rectangleState = new RectangleDrawState();

        private string previousImagePath = "SilkScreenHelper";

        /// <summary>
        /// Used only with isDrawingLine: the Escape and context-menu handlers take it off the
        /// canvas if it is there.
        /// </summary>
        private readonly Line currentLine = new Line();

        /// <summary>
        /// Default stroke width for new rectangles; the LineWidth setter keeps it within 1 to 14.
        /// </summary>
        private double lineWidth = 3;

        private readonly System.Collections.Generic.List<ComboItem> lineWidthOptions = LineWidthProvider.GetOptions();

        /// <summary>
        /// UndoHistory is built first because each tool either takes it in its constructor or
        /// through SetUndoHistory right after. DataContext is the window itself, so XAML bindings
        /// to LineWidth, CanUndo, CanRedo and the other public properties resolve here. OverlayTool
        /// is created only when the Cylinder module is active at this moment. Toolbar mode changes
        /// all go through ChangeMode, so the module check and the reset-on-switch logic apply to
        /// them as well.
        /// </summary>
        internal MainWindow() {
            this.InitializeComponent();
            this.DataContext = this;
            this.undoHistory = new UndoHistory(this.drawingCanvas);
            // Relays the history's CanUndo and CanRedo changes so that bindings on this window
            // refresh too.
            this.undoHistory.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.UndoHistory_PropertyChanged);
            this.penTool = new PenTool(drawingCanvas, toolbar, undoHistory);
            this.lineTool = new LineTool(this.drawingCanvas, this.toolbar, undoHistory);
            this.measureTool = new MeasureTool(drawingCanvas, toolbar);
            this.arrowTool = new ArrowTool(drawingCanvas, toolbar, undoHistory);
            this.textTool = new TextTool(drawingCanvas, toolbar);
            this.textTool.SetUndoHistory(undoHistory);
            this.slopeTool = new SlopeTool(drawingCanvas, toolbar);
            this.slopeTool.SetUndoHistory(undoHistory);
            this.selectionTool = new SelectionTool(drawingCanvas, new System.Action(this.OnSelectionFinished));
            if (LicenseService2.IsModuleActivated(FeatureFlag.Cylinder)) {
                this.overlayTool = new OverlayTool(drawingCanvas, toolbar);
                this.overlayTool.SetChangedCallback(new System.Action(this.UpdateResetVisibility));
                this.overlayTool.SetUndoHistory(undoHistory);
            }
            this.Loaded += new System.Windows.RoutedEventHandler(this.MainWindow_Loaded);
            this.ContentRendered += new System.EventHandler(this.MainWindow_ContentRendered);
            this.StateChanged += new System.EventHandler(this.MainWindow_StateChanged);
            Serilog.Log.Information("=== ScopeMate Started ===");
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);
            // This tunnelling handler runs before the bubbling MouseRightButtonDown. When it
            // cancels something it marks the event handled, so the selection tool's right-button
            // handler does not also get that click.
            this.drawingCanvas.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.DrawingCanvas_PreviewMouseRightButtonDown);
            this.drawingCanvas.Loaded += new System.Windows.RoutedEventHandler(this.DrawingCanvas_Loaded);
            this.drawingCanvas.SizeChanged += new System.Windows.SizeChangedEventHandler(this.DrawingCanvas_SizeChanged);
            this.drawingCanvas.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.DrawingCanvas_MouseRightButtonDown);
            this.drawingCanvas.MouseMove += new System.Windows.Input.MouseEventHandler(this.DrawingCanvas_SelectionMouseMove);
            this.drawingCanvas.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.DrawingCanvas_SelectionMouseUp);
            // Font size, font family and colour go only to the text tool, while stroke thickness
            // updates LineWidth, which new rectangles read.
            this.toolbar.AddSizeChanged(new System.EventHandler<int>(this.Toolbar_FontSizeChanged));
            this.toolbar.AddFontChanged(new System.EventHandler<System.Windows.Media.FontFamily>(this.Toolbar_FontChanged));
            this.toolbar.AddColorChanged(new System.EventHandler<System.Windows.Media.Color>(this.Toolbar_ColorChanged));
            this.toolbar.AddStrokeThicknessChanged(new System.EventHandler<double>(this.Toolbar_LineWidthChanged));
            this.toolbar.AddResetRequested(new System.EventHandler(this.Toolbar_ResetRequested));
            this.toolbar.AddModeChanged(new System.EventHandler<ScopemateShared.Models.ModeEnum>((object sender, ScopemateShared.Models.ModeEnum mode) => {
                this.ChangeMode(mode);
            }));
        }

        internal void AddCloseRequested(System.EventHandler handler) {
            this.closeRequested += handler;
        }

        internal void RemoveCloseRequested(System.EventHandler handler) {
            this.closeRequested -= handler;
        }

        private bool GetFakeMaximized() {
            return this.isFakeMaximized;
        }

        private void SetFakeMaximized(bool value) {
            this.isFakeMaximized = value;
        }

        internal ScopemateShared.Models.ModeEnum GetMode() {
            return this.currentMode;
        }

        /// <summary>
        /// Raises CurrentMode so bindings update, but does no reset; ChangeMode is the path that
        /// clears the canvas on a real mode switch.
        /// </summary>
        internal void SetMode(ScopemateShared.Models.ModeEnum mode) {
            this.currentMode = mode;
            this.RaisePropertyChanged("CurrentMode");
            Serilog.Log.Information("SetMode to {Mode}", this.currentMode);
        }

        private System.Collections.Generic.List<Rectangle> GetRectangles() {
            return this.rectangles;
        }

        public Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse> SelectedSlopeLine {
            get {
                return this.selectedSlopeLine;
            }
            private set {
                this.selectedSlopeLine = value;
            }
        }

        private string GetPreviousImagePath() {
            return this.previousImagePath;
        }

        private void SetPreviousImagePath(string path) {
            this.previousImagePath = path;
            this.RaisePropertyChanged("PreviousImagePath");
        }

        /// <summary>
        /// True only in InCylinder mode with an overlay tool that holds at least two points; the
        /// toolbar uses it as its visibility check. For example, one point gives false and two or
        /// more give true.
        /// </summary>
        private bool HasEnoughOverlayPoints() {
            return this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder && this.overlayTool != null && !(this.overlayTool.GetPointCount() < 2);
        }

        public string OtherModeName {
            get {
                return "power my ass";
            }
        }

        /// <summary>
        /// Builds the window from the factory on the first call and caches it. With neither a set
        /// window nor a factory it returns null, which SecondaryWindowButton_Click turns into an
        /// error message.
        /// </summary>
        internal SecondaryWindow GetSecondaryWindow() {
            if (this.secondaryWindow == null && this.secondaryWindowFactory != null) {
                this.secondaryWindow = this.secondaryWindowFactory();
            }
            return this.secondaryWindow;
        }

        internal void SetSecondaryWindow(SecondaryWindow window) {
            this.secondaryWindow = window;
        }

        internal void SetSecondaryWindowFactory(System.Func<SecondaryWindow> factory) {
            this.secondaryWindowFactory = factory;
        }

        /// <summary>
        /// True while a calibration image is loaded and not yet saved. Each set raises change
        /// notification and logs the new value; CloseButton_Click and SecondaryWindowButton_Click
        /// both check it.
        /// </summary>
        public bool EditingImage {
            get {
                return this.editingImage;
            }
            private set {
                this.editingImage = value;
                this.RaisePropertyChanged("EditingImage");
                Serilog.Log.Information("Editing Mode set to {EditingMode}", this.editingImage);
            }
        }

        internal string GetImagePath() {
            return this.imagePath;
        }

        private void SetImagePath(string path) {
            this.imagePath = path;
        }

        internal string GetFallbackPath() {
            return this.fallbackPath;
        }

        private void SetFallbackPath(string path) {
            this.fallbackPath = path;
        }

        /// <summary>
        /// Setting it also raises LicenseButtonVisibility, since that property depends only on
        /// whether a callback is set.
        /// </summary>
        public System.Func<bool> ShowLicenseWindow {
            get {
                return this.showLicenseWindow;
            }
            set {
                this.showLicenseWindow = value;
                this.RaisePropertyChanged("LicenseButtonVisibility");
            }
        }

        /// <summary>
        /// Clamps into 1 to 14 and skips changes under 0.01. For example, 20 becomes 14 and 0.5
        /// becomes 1, and setting 3.005 while the width is 3 changes nothing and raises no
        /// notification.
        /// </summary>
        public double LineWidth {
            get {
                return this.lineWidth;
            }
            set {
                double clamped = System.Math.Max(1, System.Math.Min(14, value));
                if (System.Math.Abs(clamped - this.lineWidth) < 0.01) {
                    return;
                }
                this.lineWidth = clamped;
                this.RaisePropertyChanged("LineWidth");
            }
        }

        public System.Collections.Generic.List<ComboItem> LineWidthOptions {
            get {
                return this.lineWidthOptions;
            }
        }

        private void UpdateResetVisibility() {
            this.toolbar.UpdateResetVisibility();
        }

        private void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            this.SetupWindow();
        }

        /// <summary>
        /// Shows the toolbar only after the first render, queued at Background priority so it runs
        /// once the dispatcher's higher-priority work is done.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, System.EventArgs e) {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => {
                this.toolbar.Visibility = System.Windows.Visibility.Visible;
                Serilog.Log.Debug("ContentRendered - MainToolbar set to Visible");
            }));
        }

        /// <summary>
        /// Runs on Loaded, when named controls exist. The toolbar gets callbacks for the collapse
        /// state, chart selection and overlay visibility, and the window starts fake-maximized. The
        /// chart host receives functions rather than chart objects, so it always sees the current
        /// pistonChart and phaseRuler, even those created later.
        /// </summary>
        private void SetupWindow() {
            this.toolbar.SetToolAction(new System.Action<bool>(this.ApplyFakeMaximized));
            this.toolbar.SetPhaseAction(new System.Action<ChartKind>(this.ShowChart));
            this.toolbar.SetVisibilityCheck(new System.Func<bool>(this.HasEnoughOverlayPoints));
            WindowHelper.InitializeScaleComboBox(this.scaleComboBox);
            WindowHelper.ApplyFakeMaximize(this);
            this.ApplyFakeMaximized(true);
            this.toolbar.UpdateToolButtons();
            this.chartHost.SetPistonChartProvider(new System.Func<PistonChartView>(this.GetPistonChart));
            this.chartHost.SetPhaseRulerProvider(new System.Func<PhaseRulerView>(this.GetPhaseRuler));
            this.chartHost.Initialize();
        }

        /// <summary>
        /// Collapsed when no licence callback has been set, visible otherwise.
        /// </summary>
        public System.Windows.Visibility LicenseButtonVisibility {
            get {
                if (this.ShowLicenseWindow == null) {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        private void MainWindow_StateChanged(object sender, System.EventArgs e) {
            WindowHelper.HandleStateChanged(this);
        }

        private void ApplyFakeMaximize() {
            WindowHelper.ApplyFakeMaximize(this);
        }

        /// <summary>
        /// Lets the user drag the window by its background, but only while it is not fake-maximized
        /// and the left button is still pressed.
        /// </summary>
        private void RootWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            System.Windows.Window window = sender as System.Windows.Window;
            if (window != null && !this.GetFakeMaximized() && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
                System.Windows.Window.GetWindow(window)?.DragMove();
            }
        }

        /// <summary>
        /// Takes keyboard focus first so the key shortcuts reach the canvas, then dispatches the
        /// click. Any exception is logged and shown as a message instead of escaping the input
        /// handler.
        /// </summary>
        private void DrawingCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                System.Windows.Input.Keyboard.Focus(this.drawingCanvas);
                System.Windows.Point point = e.GetPosition(this.drawingCanvas);
                // Matches the 10-pixel margin strips: a click at X 8 or within 10 pixels of the
                // bottom edge is dropped before any tool sees it.
                bool isInLeftArea = point.X <= 10;
                bool isInBottomArea = point.Y >= (this.drawingCanvas.ActualHeight - 10);
                if ((isInLeftArea || isInBottomArea)) {
                    return;
                }
                // Mode and tool are checked independently. A click in SlopeAngle mode goes to the
                // slope tool and then also to the selected toolbar tool, while the overlay tool
                // gets the click only in InCylinder mode with no tool selected.
                if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle) {
                    this.HandleSlopeMouseDown(sender, e);
                }
                else if (((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.None))) {
                    this.overlayTool?.HandleMouseDown(e, drawingCanvas, toolbar);
                }

                switch (this.toolbar.GetTool()) {
                    case Scopemate.Models.ToolEnum.Pen:
                        this.penTool.StartStroke(e);
                        break;
                    case Scopemate.Models.ToolEnum.Text:
                        this.StartText(e);
                        break;
                    case Scopemate.Models.ToolEnum.Rectangle:
                        this.HandleRectangleClick(e);
                        break;
                    case Scopemate.Models.ToolEnum.Line:
                        this.lineTool.StartLine(e);
                        break;
                    case Scopemate.Models.ToolEnum.Arrow:
                        this.arrowTool.StartArrow(e);
                        break;
                    case Scopemate.Models.ToolEnum.Eraser:
                        this.EraseAtPoint(e);
                        break;
                }
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error in DrawingCanvas_MouseLeftButtonDown");
                this.ShowErrorMessage("Error during drawing operation. Please try again.");
            }
        }

        private void StartText(System.Windows.Input.MouseButtonEventArgs e) {
            this.textTool.StartText(e);
        }

        /// <summary>
        /// Offers the point to the pen and arrow tools only; rectangles are erased by their own
        /// click handler, and slope lines through their label.
        /// </summary>
        private void EraseAtPoint(System.Windows.Input.MouseButtonEventArgs e) {
            Point point = e.GetPosition(this.drawingCanvas);
            this.penTool.EraseAt(point);
            this.arrowTool?.EraseAt(point);
        }

        /// <summary>
        /// Rectangles take two clicks: the first stores the start point, and the second finishes
        /// the shape. FinishRectangle clears both points afterwards, so the next click starts a new
        /// rectangle.
        /// </summary>
        private void HandleRectangleClick(System.Windows.Input.MouseButtonEventArgs e) {
            if (!(this.rectangleState.GetStartPoint().HasValue)) {
                this.StartRectangle(e);
            }
            else if (!(this.rectangleState.GetEndPoint().HasValue)) {
                this.FinishRectangle(e);
            }
        }

        /// <summary>
        /// Builds the final rectangle from two corners in any order. For example, start (200,150)
        /// and end (120,300) give width 80, height 150, left 120 and top 150. The preview is
        /// removed, the new shape is hooked for clicks and added to both the canvas and the
        /// rectangles list, and an undo step is recorded.
        /// </summary>
        private void FinishRectangle(System.Windows.Input.MouseButtonEventArgs e) {
            try {
                this.rectangleState.SetEndPoint(e.GetPosition(this.drawingCanvas));
                if (!(this.rectangleState.GetStartPoint().HasValue && this.rectangleState.GetEndPoint().HasValue)) {
                    return;
                }
                Point startPoint = this.rectangleState.GetStartPoint().Value;
                Point endPoint = this.rectangleState.GetEndPoint().Value;
                Rectangle rectangle = new Rectangle {
                    Stroke = RenderHelper.CreateBrush(this.toolbar.GetColor()),
                    StrokeThickness = this.LineWidth,
                    Width = System.Math.Abs(endPoint.X - startPoint.X),
                    Height = System.Math.Abs(endPoint.Y - startPoint.Y)
                };
                rectangle.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                System.Windows.Controls.Canvas.SetTop(rectangle, System.Math.Min(startPoint.Y, endPoint.Y));
                System.Windows.Controls.Canvas.SetLeft(rectangle, System.Math.Min(startPoint.X, endPoint.X));
                if (this.drawingCanvas.Children.Contains(this.rectangleState.GetPreviewRectangle())) {
                    this.drawingCanvas.Children.Remove(this.rectangleState.GetPreviewRectangle());
                }
                this.drawingCanvas.Children.Add(rectangle);
                this.GetRectangles().Add(rectangle);
                // The first delegate takes the rectangle off the canvas and out of the list, and
                // the second puts it back; EraseRectangle records the same pair in the opposite
                // order.
                this.undoHistory?.RecordAction(delegate {
                    rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                    if (this.drawingCanvas.Children.Contains(rectangle)) {
                        this.drawingCanvas.Children.Remove(rectangle);
                    }
                    this.GetRectangles().Remove(rectangle);
                }, delegate {
                    if (!this.drawingCanvas.Children.Contains(rectangle)) {
                        this.drawingCanvas.Children.Add(rectangle);
                    }
                    if (!this.GetRectangles().Contains(rectangle)) {
                        this.GetRectangles().Add(rectangle);
                    }
                    // Detaching before attaching keeps the handler from being attached twice when
                    // the rectangle comes back.
                    rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                    rectangle.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                }, Scopemate.Models.ToolEnum.Rectangle);
                // Clearing both points returns HandleRectangleClick to its first-click state.
                this.rectangleState.SetStartPoint(null);
                this.rectangleState.SetEndPoint(null);
                // Brings back the eraser and text buttons that StartRectangle hid while the
                // rectangle was open.
                this.toolbar.EraserButton.Visibility = System.Windows.Visibility.Visible;
                this.toolbar.TextButton.Visibility = System.Windows.Visibility.Visible;
                Serilog.Log.Information("Slope line created and line ended.");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error finishing slope line");
                this.ShowErrorMessage("Error finishing slope line. Please try again.");
            }
        }

        /// <summary>
        /// Stores the first corner and hides the eraser and text buttons until FinishRectangle
        /// shows them again.
        /// </summary>
        private void StartRectangle(System.Windows.Input.MouseButtonEventArgs e) {
            try {
                this.rectangleState.SetStartPoint(e.GetPosition(this.drawingCanvas));
                this.toolbar.EraserButton.Visibility = System.Windows.Visibility.Hidden;
                this.toolbar.TextButton.Visibility = System.Windows.Visibility.Hidden;
                Serilog.Log.Information("Slope line started at {@Point}", this.rectangleState.GetStartPoint());
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error starting slope line");
                this.ShowErrorMessage("Error starting slope line. Please try again.");
            }
        }

        /// <summary>
        /// Removing and adding again moves the element to the end of Children, so it is drawn above
        /// the others; null is ignored.
        /// </summary>
        private void BringToFront(System.Windows.UIElement element) {
            if (element == null) {
                return;
            }
            this.drawingCanvas.Children.Remove(element);
            this.drawingCanvas.Children.Add(element);
        }

        private void HandleSlopeMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.slopeTool?.HandleMouseDown(sender, e);
        }

        /// <summary>
        /// With the eraser it deletes the rectangle, and with the rectangle tool it starts or ends
        /// a resize. The event is always marked handled so the click does not bubble on to handlers
        /// above the rectangle.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            Rectangle rectangle = (Rectangle)sender;
            Point point = e.GetPosition(this.drawingCanvas);
            if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.Eraser) {
                this.EraseRectangle(rectangle);
            }
            else if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.Rectangle) {
                this.ToggleRectangleEditing(point, rectangle);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Works as a toggle. With nothing being edited, the clicked rectangle becomes the edit
        /// target and takes the toolbar's colour and width. Any later click on a rectangle, even a
        /// different one, ends that edit instead of starting another.
        /// </summary>
        private void ToggleRectangleEditing(System.Windows.Point point, System.Windows.Shapes.Rectangle rectangle) {
            try {
                if (this.rectangleState.GetEditingRectangle() == null) {
                    this.rectangleState.SetEditingRectangle(rectangle);
                    // The handle is whichever edge or corner lies within 10 pixels of the click;
                    // ResizeEditingRectangle moves only the sides that this handle names.
                    this.rectangleState.SetHandle(SnapHelper.GetHandleAt(point, rectangle, 10));
                    // The style is captured before the colour and width are changed below, so the
                    // recorded step holds the look before this edit.
                    this.styleBeforeEdit = RectangleStyle.Capture(rectangle);
                    bool wasModified = false;
                    System.Windows.Media.Color? color = (rectangle.Stroke as SolidColorBrush)?.Color;
                    if (color.HasValue && color.Value != this.toolbar.GetColor()) {
                        rectangle.Stroke = new SolidColorBrush(this.toolbar.GetColor());
                        wasModified = true;
                    }
                    if (System.Math.Abs(rectangle.StrokeThickness - this.LineWidth) > 0.01) {
                        rectangle.StrokeThickness = this.LineWidth;
                        wasModified = true;
                    }
                    Serilog.Log.Information("Started editing shape at {BottomPoint}, wasModified: {WasModified}", point, wasModified);
                    return;
                }
                // The edit is recorded as one modification with the style from before the edit,
                // and styleBeforeEdit is cleared so it is not reused.
                if (this.styleBeforeEdit != null && this.rectangleState.GetEditingRectangle() != null) {
                    this.undoHistory?.RecordModification(this.rectangleState.GetEditingRectangle(), Scopemate.Models.ToolEnum.Rectangle, this.styleBeforeEdit);
                    this.styleBeforeEdit = null;
                }
                this.rectangleState.SetEditingRectangle(null);
                this.rectangleState.SetHandle(Scopemate.Models.RectangleEnum.None);
                Serilog.Log.Information("Shape editing completed");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error handling shape editing");
                this.ShowErrorMessage("Error during shape editing. Please try again.");
            }
        }

        /// <summary>
        /// Records the undo step first and then removes the rectangle, detaching its click handler
        /// so a removed shape can't react to clicks. Null is ignored and errors are logged and
        /// shown.
        /// </summary>
        private void EraseRectangle(System.Windows.Shapes.Rectangle rectangle) {
            try {
                if (rectangle == null) {
                    return;
                }
                this.undoHistory?.RecordAction(delegate {
                    if (!this.drawingCanvas.Children.Contains(rectangle)) {
                        this.drawingCanvas.Children.Add(rectangle);
                    }
                    if (!this.GetRectangles().Contains(rectangle)) {
                        this.GetRectangles().Add(rectangle);
                    }
                    rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                    rectangle.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                }, delegate {
                    rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                    if (this.drawingCanvas.Children.Contains(rectangle)) {
                        this.drawingCanvas.Children.Remove(rectangle);
                    }
                    this.GetRectangles().Remove(rectangle);
                }, Scopemate.Models.ToolEnum.Rectangle);
                rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
                this.drawingCanvas.Children.Remove(rectangle);
                this.GetRectangles().Remove(rectangle);
                Serilog.Log.Information("Shape erased");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error erasing shape");
                this.ShowErrorMessage("Error erasing shape. Please try again.");
            }
        }

        /// <summary>
        /// Passes the release to the text tool and marks it handled so it does not reach handlers
        /// above the element.
        /// </summary>
        private void Element_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.textTool.HandleMouseUp(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Only the eraser acts on a label click; the click is consumed in any case.
        /// </summary>
        private void Label_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.Eraser) {
                this.EraseSlopeLabel(sender);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Finds the slope line whose label was clicked. If no entry matches, RemoveSlopeLine
        /// receives null and does nothing. A sender that isn't a TextBlock makes the cast throw,
        /// which the catch reports.
        /// </summary>
        private void EraseSlopeLabel(object label) {
            try {
                System.Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse> tuple = this.slopeLines.FirstOrDefault((System.Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse> entry) => entry.Item2 == (System.Windows.Controls.TextBlock)label);
                this.RemoveSlopeLine(tuple);
                Serilog.Log.Information("Slope line erased from middle-click");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error erasing slope line");
                this.ShowErrorMessage("Error erasing slope line. Please try again.");
            }
        }

        /// <summary>
        /// Drops the tuple from slopeLines and removes its label, both end ellipses and its line
        /// from the canvas; a null tuple leaves everything as it is.
        /// </summary>
        private void RemoveSlopeLine(System.Tuple<System.Windows.Shapes.Line, System.Windows.Controls.TextBlock, System.Windows.Shapes.Ellipse, System.Windows.Shapes.Ellipse> slopeLine) {
            if (slopeLine != null) {
                slopeLine.Item1.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler((object sender, System.Windows.Input.MouseButtonEventArgs e) => {
                    if (this.slopeTool != null) {
                        if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.Eraser) {
                            this.slopeTool.SetSelected(false);
                        }
                        else if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.None) {
                            if (!this.slopeTool.IsLineSelected()) {
                                this.SelectedSlopeLine = this.slopeTool.GetSelectedLine();
                                this.slopeTool.BeginMove(e.GetPosition(this.drawingCanvas));
                                this.slopeTool.SetSelected(true);
                            }
                            else {
                                this.slopeTool.SetSelected(false);
                                this.SelectedSlopeLine = null;
                            }
                        }
                    }
                    e.Handled = true;
                });
                slopeLine.Item2.MouseDown -= new System.Windows.Input.MouseButtonEventHandler(this.Label_MouseDown);
                this.slopeLines.Remove(slopeLine);
                this.drawingCanvas.Children.Remove(slopeLine.Item2);
                this.drawingCanvas.Children.Remove(slopeLine.Item3);
                this.drawingCanvas.Children.Remove(slopeLine.Item4);
                this.drawingCanvas.Children.Remove(slopeLine.Item1);
            }
        }

        private void CanvasContextMenu_Opened(object sender, System.Windows.RoutedEventArgs e) {
            try {
                this.BuildContextMenu();
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error handling ContextMenu Opened event");
            }
        }

        /// <summary>
        /// The menu is rebuilt on every open, with a single item that resets the canvas.
        /// </summary>
        private void BuildContextMenu() {
            this.canvasContextMenu.Items.Clear();
            System.Windows.Controls.MenuItem menuItem = new System.Windows.Controls.MenuItem {
                Header = StringTable.Get(1956468349)
            };
            menuItem.Click += new System.Windows.RoutedEventHandler(this.ResetMenuItem_Click);
            this.canvasContextMenu.Items.Add(menuItem);
        }

        private void InCylinder_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ChangeMode(ScopemateShared.Models.ModeEnum.InCylinder);
        }

        private void SlopeAngle_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ChangeMode(ScopemateShared.Models.ModeEnum.SlopeAngle);
        }

        /// <summary>
        /// Mode work runs first: the overlay tool tracks the pointer in InCylinder mode, and in
        /// SlopeAngle mode the preview follows it and a picked-up line is moved. The active toolbar
        /// tool then handles the same point.
        /// </summary>
        private void DrawingCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                Point point = e.GetPosition(this.drawingCanvas);
                switch (this.GetMode()) {
                    case ScopemateShared.Models.ModeEnum.InCylinder:
                        this.overlayTool?.HandleMouseMove(e, point, this.drawingCanvas, this.toolbar);
                        break;
                    case ScopemateShared.Models.ModeEnum.SlopeAngle:
                        this.UpdateSlopePreview(point);
                        if ((this.slopeTool?.IsLineSelected() ?? false) && this.slopeTool?.GetSelectedLine() != null) {
                            this.slopeTool.MoveSelectedLine(point);
                        }
                        break;
                }
                this.HandleToolMouseMove(point);
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error handling mouse move event");
                this.ShowErrorMessage("Error tracking mouse movement. Please try again.");
            }
        }

        private void UpdateSlopePreview(System.Windows.Point point) {
            this.slopeTool?.UpdatePreview(point);
        }

        /// <summary>
        /// A text drag takes priority and ends the handling, so no other tool moves while text is
        /// being dragged.
        /// </summary>
        private void HandleToolMouseMove(System.Windows.Point point) {
            try {
                if (this.textTool?.IsDragging() ?? false) {
                    this.textTool.MoveTo(point);
                    return;
                }
                switch (this.toolbar.GetTool()) {
                    case Scopemate.Models.ToolEnum.Pen:
                        this.penTool.ContinueStroke(point);
                        break;
                    case Scopemate.Models.ToolEnum.Rectangle:
                        this.UpdateRectangle(point);
                        break;
                    case Scopemate.Models.ToolEnum.Line:
                        this.lineTool.UpdatePreview(point);
                        break;
                    case Scopemate.Models.ToolEnum.Arrow:
                        this.arrowTool.UpdatePreview(point);
                        break;
                }
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error in HandleToolMouseMove");
                this.ShowErrorMessage("Error tracking mouse movement. Please try again.");
            }
        }

        /// <summary>
        /// A rectangle with a start point and no end point is still being drawn, so the preview
        /// follows the pointer; otherwise an edit in progress is resized.
        /// </summary>
        private void UpdateRectangle(System.Windows.Point point) {
            if (this.rectangleState.GetStartPoint().HasValue && !(this.rectangleState.GetEndPoint().HasValue)) {
                this.UpdatePreviewRectangle(point);
                return;
            }
            if (this.rectangleState.GetEditingRectangle() != null) {
                this.ResizeEditingRectangle(point);
            }
        }

        /// <summary>
        /// Moves only the sides named by the handle, and only while the pointer stays on the far
        /// side of the opposite edge, so a rectangle is never flipped inside out. The rectangle is
        /// taken off the canvas and added back at the end, which also draws it above the rest.
        /// </summary>
        private void ResizeEditingRectangle(System.Windows.Point point) {
            try {
                if (this.rectangleState.GetEditingRectangle() == null) {
                    return;
                }
                if (this.drawingCanvas.Children.Contains(this.rectangleState.GetEditingRectangle())) {
                    this.drawingCanvas.Children.Remove(this.rectangleState.GetEditingRectangle());
                }
                double top = System.Windows.Controls.Canvas.GetTop(this.rectangleState.GetEditingRectangle());
                double left = System.Windows.Controls.Canvas.GetLeft(this.rectangleState.GetEditingRectangle());
                double bottom = System.Windows.Controls.Canvas.GetTop(this.rectangleState.GetEditingRectangle()) + this.rectangleState.GetEditingRectangle().ActualHeight;
                double right = System.Windows.Controls.Canvas.GetLeft(this.rectangleState.GetEditingRectangle()) + this.rectangleState.GetEditingRectangle().ActualWidth;
                double height = this.rectangleState.GetEditingRectangle().ActualHeight;
                double width = this.rectangleState.GetEditingRectangle().ActualWidth;
                // Top handles move the top edge and keep the bottom fixed. For example, top 100
                // and height 50 (bottom 150) with the pointer at Y 80 give top 80 and height 70; a
                // pointer at Y 150 or lower changes nothing.
                if (this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.Top || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.TopLeft || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.TopRight) {
                    if (bottom > point.Y) {
                        height += top - point.Y;
                        top = point.Y;
                    }
                }
                // Bottom handles keep the top fixed: top 100 with the pointer at Y 180 gives
                // height 80, and a pointer at Y 100 or above is ignored.
                if (this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.Bottom || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.BottomLeft || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.BottomRight) {
                    if (top < point.Y) {
                        height = point.Y - top;
                    }
                }
                // Left handles mirror the top case horizontally: left 50, width 100 (right 150)
                // and pointer X 30 give left 30 and width 120.
                if (this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.Left || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.TopLeft || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.BottomLeft) {
                    if (right > point.X) {
                        width += left - point.X;
                        left = point.X;
                    }
                }
                if (this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.Right || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.TopRight || this.rectangleState.GetHandle() == Scopemate.Models.RectangleEnum.BottomRight) {
                    if (left < point.X) {
                        width = point.X - left;
                    }
                }
                this.rectangleState.GetEditingRectangle().Width = width;
                this.rectangleState.GetEditingRectangle().Height = height;
                System.Windows.Controls.Canvas.SetTop(this.rectangleState.GetEditingRectangle(), top);
                System.Windows.Controls.Canvas.SetLeft(this.rectangleState.GetEditingRectangle(), left);
                this.drawingCanvas.Children.Add(this.rectangleState.GetEditingRectangle());
                Serilog.Log.Information("Resized shape to {Width}x{Height}", width, height);
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error sizing shape");
                this.ShowErrorMessage("Error resizing shape. Please try again.");
            }
        }

        /// <summary>
        /// Removes and re-adds the shared preview rectangle on each move, using the current toolbar
        /// colour and width. For example, start (100,100) and pointer (60,160) give width 40,
        /// height 60, left 60 and top 100.
        /// </summary>
        private void UpdatePreviewRectangle(System.Windows.Point point) {
            try {
                if (!(this.rectangleState.GetStartPoint().HasValue)) {
                    return;
                }
                if (this.drawingCanvas.Children.Contains(this.rectangleState.GetPreviewRectangle())) {
                    this.drawingCanvas.Children.Remove(this.rectangleState.GetPreviewRectangle());
                }
                this.rectangleState.GetPreviewRectangle().Stroke = RenderHelper.CreateBrush(this.toolbar.GetColor());
                this.rectangleState.GetPreviewRectangle().StrokeThickness = this.LineWidth;
                this.rectangleState.GetPreviewRectangle().Width = System.Math.Abs(point.X - this.rectangleState.GetStartPoint().Value.X);
                this.rectangleState.GetPreviewRectangle().Height = System.Math.Abs(point.Y - this.rectangleState.GetStartPoint().Value.Y);
                System.Windows.Controls.Canvas.SetTop(this.rectangleState.GetPreviewRectangle(), System.Math.Min(point.Y, this.rectangleState.GetStartPoint().Value.Y));
                System.Windows.Controls.Canvas.SetLeft(this.rectangleState.GetPreviewRectangle(), System.Math.Min(point.X, this.rectangleState.GetStartPoint().Value.X));
                this.drawingCanvas.Children.Add(this.rectangleState.GetPreviewRectangle());
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error updating temporary shape");
                this.ShowErrorMessage("Error updating shape. Please try again.");
            }
        }

        private void ResetMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ResetCanvas();
        }

        /// <summary>
        /// Clears every tool and collection, then empties the canvas and puts back only what must
        /// survive: the calibration image while editing, both margin strips, one dashed grey
        /// rectangle that ignores hit-testing, and the charts. The undo history is cleared last
        /// because its steps would refer to elements that are gone.
        /// </summary>
        private void ResetCanvas() {
            try {
                this.ClearText();
                this.DetachModeTools();
                this.UnhookRectangles();
                this.overlayTool?.ClearCanvas(this.drawingCanvas);
                this.penTool?.Clear();
                this.lineTool?.Clear();
                this.measureTool?.Clear();
                this.textTool?.Clear();
                this.arrowTool?.Clear();
                this.slopeTool?.Clear();
                this.ResetDrawingState();
                this.ClearCollections();
                System.Collections.Generic.List<System.Windows.UIElement> list = new System.Collections.Generic.List<System.Windows.UIElement>();
                if (this.EditingImage && this.calibrationImage != null) {
                    list.Add(this.calibrationImage);
                }
                if (this.leftStrip != null) {
                    list.Add(this.leftStrip);
                }
                if (this.bottomStrip != null) {
                    list.Add(this.bottomStrip);
                }
                
                // Picks out the single element with a grey brush, a dash pattern and hit-testing
                // off, so that it outlives the clear.
                Rectangle rectangle = System.Linq.Enumerable.FirstOrDefault<Rectangle>(System.Linq.Enumerable.OfType<System.Windows.Shapes.Rectangle>(this.drawingCanvas.Children), (System.Windows.Shapes.Rectangle candidate) => candidate.Stroke == System.Windows.Media.Brushes.Gray && candidate.StrokeDashArray != null && candidate.StrokeDashArray.Count > 0 && !candidate.IsHitTestVisible);
                if (rectangle != null) {
                    list.Add(rectangle);
                }
                // The list order is image, left strip, bottom strip, and each is inserted at index
                // 0, which leaves the strips beneath the image. The dashed rectangle is appended
                // above them.
                this.drawingCanvas.Children.Clear();
                foreach (System.Windows.UIElement uie in list) {
                    if (uie == this.calibrationImage) {
                        this.drawingCanvas.Children.Insert(0, uie);
                    }
                    else if (uie == this.leftStrip || uie == this.bottomStrip) {
                        this.drawingCanvas.Children.Insert(0, uie);
                    }
                    else {
                        this.drawingCanvas.Children.Add(uie);
                    }
                }
                // The charts go back on top whether they are visible or hidden; their Visibility
                // is not changed here.
                if (this.pistonChart != null) {
                    this.drawingCanvas.Children.Add(this.pistonChart);
                }
                if (this.phaseRuler != null) {
                    this.drawingCanvas.Children.Add(this.phaseRuler);
                }
                
                this.undoHistory?.ClearHistory();
                this.UpdateMarginStrips();
                Serilog.Log.Information("Canvas state reset complete");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error resetting canvas state");
                this.ShowErrorMessage("Error resetting canvas. Please try again.");
            }
        }

        private void ClearText() {
            this.textTool.RemoveAll();
        }

        private void DetachModeTools() {
            this.overlayTool?.Detach();
            this.slopeTool?.Detach();
        }

        /// <summary>
        /// Detaches the rectangle click handler from the listed rectangles, the preview and any
        /// rectangle child of the canvas, so shapes about to be dropped keep no link to this
        /// window.
        /// </summary>
        private void UnhookRectangles() {
            foreach (System.Windows.Shapes.Rectangle rectangle in this.GetRectangles()) {
                rectangle.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
            }
            if (this.rectangleState.GetPreviewRectangle() != null) {
                this.rectangleState.GetPreviewRectangle().MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
            }
            foreach (System.Windows.Shapes.Rectangle child in System.Linq.Enumerable.OfType<System.Windows.Shapes.Rectangle>(this.drawingCanvas.Children)) {
                child.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.Rectangle_MouseLeftButtonDown);
            }
        }

        /// <summary>
        /// Clears a half-drawn rectangle by resetting both points; the preview element itself goes
        /// with the canvas clear.
        /// </summary>
        private void ResetDrawingState() {
            this.overlayTool?.ResetState();
            this.isDrawingLine = false;
            this.rectangleState.SetStartPoint(null);
            this.rectangleState.SetEndPoint(null);
        }

        private void ClearCollections() {
            this.overlayTool?.ClearPoints();
            this.selectionTool?.Clear();
            this.slopeLines.Clear();
            this.GetRectangles().Clear();
        }

        /// <summary>
        /// Toggles between the two modes: InCylinder goes to SlopeAngle, and any other mode, None
        /// included, goes to InCylinder.
        /// </summary>
        private void SwitchMode_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                ScopemateShared.Models.ModeEnum modeEnum = ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) ? ScopemateShared.Models.ModeEnum.SlopeAngle : ScopemateShared.Models.ModeEnum.InCylinder);
                this.ChangeMode(modeEnum);
                Serilog.Log.Information("Switched mode to {NewMode}", this.GetMode());
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error switching mode");
                this.ShowErrorMessage("Error switching mode. Please try again.");
            }
        }

        /// <summary>
        /// Refuses to change mode unless both the Main and Cylinder modules are activated. Moving
        /// to a non-None mode different from previousMode resets the canvas and hides the chart
        /// panel and piston chart. For example, InCylinder then SlopeAngle resets, but InCylinder
        /// then None then InCylinder does not, since None never replaces previousMode.
        /// </summary>
        private void ChangeMode(ScopemateShared.Models.ModeEnum mode) {
            if (!LicenseService2.IsModuleActivated(FeatureFlag.Main) || !LicenseService2.IsModuleActivated(FeatureFlag.Cylinder)) {
                this.ShowErrorMessage("App modules are not loaded!");
                return;
            }
            try {
                if (mode != ScopemateShared.Models.ModeEnum.None && mode != this.previousMode) {
                    this.ResetCanvas();
                    this.chartHost.HidePanel();
                    this.HidePistonChart();
                }
                this.SetMode(mode);
                if (mode != ScopemateShared.Models.ModeEnum.None) {
                    this.previousMode = mode;
                }
                this.RaisePropertyChanged("CurrentMode");
                Serilog.Log.Information("Switched mode to {NewMode}", this.GetMode());
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error switching to mode {Mode}", mode);
                this.ShowErrorMessage(string.Format("Error switching to {0} mode. Please try again.", mode));
            }
        }

        private void HidePistonChart() {
            if (this.pistonChart != null) {
                this.pistonChart.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Created once on first show. When a phase ruler exists the chart reuses its width and
        /// left edge; otherwise it is 1000 by 700 and centred. On a 1200 by 900 canvas that gives
        /// left 100 and top 100, and a canvas narrower than the chart gives a negative left.
        /// </summary>
        private void ShowPistonChart() {
            int standardWidth = 1000;
            int standardHeight = 700;
            if (this.pistonChart == null) {
                if (this.phaseRuler != null) {
                    // Only the first and fourth values of the placement are used here, as width
                    // and left.
                    System.ValueTuple<double, object, double, double> placement = RenderHelper.GetPhaseRulerPlacement(this.phaseRuler);
                    double width = placement.Item1;
                    double left = placement.Item4;
                    this.pistonChart = new PistonChartView {
                        Width = width,
                        Height = standardHeight
                    };
                    System.Windows.Controls.Canvas.SetLeft(this.pistonChart, left);
                    System.Windows.Controls.Canvas.SetTop(this.pistonChart, (this.drawingCanvas.ActualHeight - standardHeight) / 2);
                }
                else {
                    this.pistonChart = new PistonChartView {
                        Width = standardWidth,
                        Height = standardHeight
                    };
                    System.Windows.Controls.Canvas.SetLeft(this.pistonChart, (this.drawingCanvas.ActualWidth - standardWidth) / 2);
                    System.Windows.Controls.Canvas.SetTop(this.pistonChart, (this.drawingCanvas.ActualHeight - standardHeight) / 2);
                }
            }
            if (!(this.drawingCanvas.Children.Contains(this.pistonChart))) {
                this.drawingCanvas.Children.Add(this.pistonChart);
            }
            this.pistonChart.Visibility = System.Windows.Visibility.Visible;
            this.chartHost.Refresh();
        }

        /// <summary>
        /// Mirrors ShowPistonChart with a height of 250: it takes the width and left of an existing
        /// piston chart, or is 1000 wide and centred, and it is built only once.
        /// </summary>
        private void ShowPhaseRuler() {
            if (this.phaseRuler == null) {
                int standardWidth = 1000;
                int standardHeight = 250;
                if (this.pistonChart != null) {
                    System.ValueTuple<double, object, double, double> placement = RenderHelper.GetPistonChartPlacement(this.pistonChart);
                    double width = placement.Item1;
                    double left = placement.Item4;
                    this.phaseRuler = new PhaseRulerView {
                        Width = width,
                        Height = standardHeight
                    };
                    System.Windows.Controls.Canvas.SetLeft(this.phaseRuler, left);
                    System.Windows.Controls.Canvas.SetTop(this.phaseRuler, (this.drawingCanvas.ActualHeight - standardHeight) / 2);
                }
                else {
                    this.phaseRuler = new PhaseRulerView {
                        Width = standardWidth,
                        Height = standardHeight
                    };
                    System.Windows.Controls.Canvas.SetLeft(this.phaseRuler, (this.drawingCanvas.ActualWidth - standardWidth) / 2);
                    System.Windows.Controls.Canvas.SetTop(this.phaseRuler, (this.drawingCanvas.ActualHeight - standardHeight) / 2);
                }
            }
            if (!(this.drawingCanvas.Children.Contains(this.phaseRuler))) {
                this.drawingCanvas.Children.Add(this.phaseRuler);
            }
            this.phaseRuler.Visibility = System.Windows.Visibility.Visible;
            this.chartHost.Refresh();
        }

        private void HidePhaseRuler() {
            if (this.phaseRuler != null) {
                this.phaseRuler.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// The overlay tool gets the release only when it is not dragging; the pen stroke is always
        /// ended.
        /// </summary>
        private void DrawingCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (this.overlayTool != null && !this.overlayTool.IsDragging()) {
                this.overlayTool.HandleMouseUp();
            }
            this.penTool.EndStroke();
        }

        /// <summary>
        /// Creates the two margin strips once, inserts them at the bottom of the canvas and
        /// registers them with the undo history, then sizes them to the canvas. Focusing the canvas
        /// lets key shortcuts work without a click first.
        /// </summary>
        private void DrawingCanvas_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Input.Keyboard.Focus(sender as System.Windows.Controls.Canvas);
            Serilog.Log.Information("DrawingCanvas loaded and focused for shortcuts");
            if (this.leftStrip == null) {
                this.leftStrip = new System.Windows.Shapes.Rectangle {
                    Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                this.drawingCanvas.Children.Insert(0, this.leftStrip);
                this.undoHistory?.RegisterElement(this.leftStrip);
            }
            if (this.bottomStrip == null) {
                this.bottomStrip = new System.Windows.Shapes.Rectangle {
                    Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                this.drawingCanvas.Children.Insert(0, this.bottomStrip);
                this.undoHistory?.RegisterElement(this.bottomStrip);
            }
            this.UpdateMarginStrips();
        }

        private void DrawingCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
            this.UpdateMarginStrips();
        }

        /// <summary>
        /// The left strip is 10 wide and as tall as the canvas, and the bottom strip is as wide as
        /// the canvas and 10 tall, placed at height minus 10. On an 800-high canvas the bottom
        /// strip starts at Y 790.
        /// </summary>
        private void UpdateMarginStrips() {
            if (this.leftStrip != null) {
                this.leftStrip.Width = 10;
                this.leftStrip.Height = this.drawingCanvas.ActualHeight;
                System.Windows.Controls.Canvas.SetLeft(this.leftStrip, 0);
                System.Windows.Controls.Canvas.SetTop(this.leftStrip, 0);
            }
            if (this.bottomStrip != null) {
                this.bottomStrip.Width = this.drawingCanvas.ActualWidth;
                this.bottomStrip.Height = 10;
                System.Windows.Controls.Canvas.SetLeft(this.bottomStrip, 0);
                System.Windows.Controls.Canvas.SetTop(this.bottomStrip, (this.drawingCanvas.ActualHeight - 10));
            }
        }

        private void CollapseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ApplyFakeMaximized(!this.GetFakeMaximized());
        }

        /// <summary>
        /// Each change of the fake-maximized flag updates the collapse button colour as well.
        /// </summary>
        private void ApplyFakeMaximized(bool value) {
            this.SetFakeMaximized(value);
            this.UpdateCollapseButton();
        }

        /// <summary>
        /// Selecting a chart shows the panel and that chart and hides the other one; ChartKind.None
        /// hides the panel and both charts. The host's selection is cleared before any of this.
        /// </summary>
        private void ShowChart(ChartKind kind) {
            this.chartHost.ClearSelection();
            this.chartHost.SetChartKind(kind);
            switch (kind) {
                case ChartKind.PistonChart:
                    this.chartHost.ShowPanel();
                    this.ShowPistonChart();
                    this.HidePhaseRuler();
                    this.chartHost.Activate();
                    break;
                case ChartKind.PhaseRuler:
                    this.chartHost.ShowPanel();
                    this.ShowPhaseRuler();
                    this.HidePistonChart();
                    this.chartHost.Activate();
                    break;
                case ChartKind.None:
                    this.chartHost.HidePanel();
                    this.HidePhaseRuler();
                    this.HidePistonChart();
                    break;
            }
        }

        /// <summary>
        /// Black while fake-maximized, otherwise the toolbar's own brush.
        /// </summary>
        private void UpdateCollapseButton() {
            this.collapseButton.Foreground = this.GetFakeMaximized() ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) : this.toolbar.GetBrush();
        }

        private void ScaleComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (sender is System.Windows.Controls.ComboBox comboBox) {
                WindowHelper.ApplyScale(comboBox, this.drawingCanvas);
            }
        }

        /// <summary>
        /// Removes the image from the canvas, ends editing mode and forgets its path, so nothing is
        /// saved for it.
        /// </summary>
        private void DeleteCalibrationImage() {
            if (this.calibrationImage != null) {
                this.drawingCanvas.Children.Remove(this.calibrationImage);
                this.calibrationImage = null;
            }
            this.EditingImage = false;
            this.SetImagePath(null);
            Serilog.Log.Information("CurrentCalibrationImage deleted");
        }

        /// <summary>
        /// Loads the file and scales it to fit inside the canvas while keeping its aspect ratio,
        /// centred. Nothing happens for an empty or missing path, and a canvas with zero size is
        /// refused. After the reset the image is on the canvas, EditingImage is true and imagePath
        /// holds the file.
        /// </summary>
        internal void LoadImage(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) {
                    return;
                }
                double actualWidth = this.drawingCanvas.ActualWidth;
                double actualHeight = this.drawingCanvas.ActualHeight;
                if (System.Math.Abs(actualWidth) < 0.0001 || System.Math.Abs(actualHeight) < 0.0001) {
                    this.ShowErrorMessage("Cannot load image. Drawing canvas has invalid size.");
                    Serilog.Log.Warning("Cannot load image: drawing canvas has invalid size.");
                    return;
                }
                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new System.Uri(path, System.UriKind.Absolute);
                // OnLoad reads the whole file during EndInit so the file is not held open, and
                // IgnoreImageCache makes a reload of the same path read the file again.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bitmapImage.EndInit();
                // The smaller ratio wins so both sides fit. For example, a 1200 by 800 canvas and
                // a 2400 by 1200 image give ratios 0.5 and 0.667, so the image is 1200 by 600 at
                // left 0 and top 100.
                double scaleX = actualWidth / bitmapImage.PixelWidth;
                double scaleY = actualHeight / bitmapImage.PixelHeight;
                double scale = System.Math.Min(scaleX, scaleY);
                this.calibrationImage = new System.Windows.Controls.Image {
                    Source = bitmapImage,
                    Width = bitmapImage.PixelWidth * scale,
                    Height = bitmapImage.PixelHeight * scale,
                    Stretch = System.Windows.Media.Stretch.Fill,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                System.Windows.Controls.Canvas.SetLeft(this.calibrationImage, (actualWidth - this.calibrationImage.Width) / 2);
                System.Windows.Controls.Canvas.SetTop(this.calibrationImage, (actualHeight - this.calibrationImage.Height) / 2);
                // The reset clears the canvas and undo history. While an image is already being
                // edited it keeps calibrationImage, which is by now the new image, so the image is
                // added here only when the reset has not put it back.
                this.ResetCanvas();
                if (!this.drawingCanvas.Children.Contains(this.calibrationImage)) {
                    this.drawingCanvas.Children.Add(this.calibrationImage);
                }
                this.SetImagePath(path);
                this.EditingImage = true;
                Serilog.Log.Information("Loaded calibration image from file: {Path}", path);
            }
            catch (System.IO.FileNotFoundException ex) {
                Serilog.Log.Error(ex, "Image file not found: {Path}", path);
                this.ShowErrorMessage("Image file not found. Please select a valid image file.");
            }
            catch (System.NotSupportedException ex) {
                Serilog.Log.Error(ex, "Unsupported image format: {Path}", path);
                this.ShowErrorMessage("Unsupported image format. Please use PNG, JPG, or GIF format.");
            }
            catch (System.Exception ex) {
                Serilog.Log.Error(ex, "Error loading calibration image from file");
                this.ShowErrorMessage("Error loading image. Please try again with a different file.");
            }
        }

        /// <summary>
        /// Runs only in editing mode. The whole canvas is rendered, annotations included, and cut
        /// to the image's rectangle, then written to the image path. EditingImage becomes false
        /// only when the save succeeds, which is what CloseButton_Click checks afterwards.
        /// </summary>
        private void SaveEditedImage() {
            if (!this.EditingImage) {
                return;
            }
            try {
                System.Windows.Controls.Image image = System.Linq.Enumerable.FirstOrDefault<System.Windows.Controls.Image>(System.Linq.Enumerable.OfType<System.Windows.Controls.Image>(this.drawingCanvas.Children));
                if (image == null) {
                    this.ShowErrorMessage("Error: Cannot find image.");
                    Serilog.Log.Warning("TryToDelineateImage => No Image to delineate.");
                    return;
                }
                // The bitmap is the canvas's size truncated to whole pixels, at 96 DPI.
                System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)this.drawingCanvas.ActualWidth, (int)this.drawingCanvas.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                renderTargetBitmap.Render(this.drawingCanvas);
                System.Windows.Int32Rect int32Rect;
                if (!RenderHelper.TryGetImageRect(image, out int32Rect)) {
                    this.ShowErrorMessage("Error: Cannot process image, invalide format was given.");
                    Serilog.Log.Warning("TryToDelineateImage => Error: Cannot process image, invalide format was given.");
                    return;
                }
                System.Windows.Media.Imaging.CroppedBitmap croppedBitmap = new System.Windows.Media.Imaging.CroppedBitmap(renderTargetBitmap, int32Rect);
                this.SetFallbackPath(BitmapTools.SaveCropped(croppedBitmap, this.GetImagePath()));
                this.EditingImage = false;
                Serilog.Log.Information("EditingImage => Image ({Name}) delineated successfully.", this.GetImagePath());
            }
            catch (System.NotSupportedException exception) {
                Serilog.Log.Error(exception, "TryToDelineateImage => Image crop failed");
                this.ShowErrorMessage("Could not delineate image.");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "TryToDelineateImage => Image crop failed");
                this.ShowErrorMessage("Could not delineate image.");
            }
        }

        /// <summary>
        /// Routes the interface event to the private delegate that RaisePropertyChanged invokes.
        /// </summary>
        event System.ComponentModel.PropertyChangedEventHandler System.ComponentModel.INotifyPropertyChanged.PropertyChanged {
            add {
                this.AddPropertyChanged(value);
            }
            remove {
                this.RemovePropertyChanged(value);
            }
        }

        internal void AddPropertyChanged(System.ComponentModel.PropertyChangedEventHandler handler) {
            this.propertyChanged += handler;
        }

        internal void RemovePropertyChanged(System.ComponentModel.PropertyChangedEventHandler handler) {
            this.propertyChanged -= handler;
        }

        internal void RaisePropertyChanged(string propertyName) {
            this.propertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Hands the chart-host and canvas reset methods to WindowHelper.Cleanup, then unhooks the
        /// window, canvas and toolbar handlers, clears the undo history and drops the image
        /// reference.
        /// </summary>
        protected override void OnClosed(System.EventArgs e) {
            base.OnClosed(e);
            WindowHelper.Cleanup(new System.Action(this.ResetChartHost), new System.Action(this.ResetCanvas));
            this.PreviewKeyDown -= new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);
            this.drawingCanvas.PreviewMouseRightButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.DrawingCanvas_PreviewMouseRightButtonDown);
            this.drawingCanvas.MouseMove -= new System.Windows.Input.MouseEventHandler(this.DrawingCanvas_SelectionMouseMove);
            this.StateChanged -= new System.EventHandler(this.MainWindow_StateChanged);
            this.toolbar.RemoveSizeChanged(new System.EventHandler<int>(this.Toolbar_FontSizeChanged));
            this.toolbar.RemoveFontChanged(new System.EventHandler<System.Windows.Media.FontFamily>(this.Toolbar_FontChanged));
            this.toolbar.RemoveColorChanged(new System.EventHandler<System.Windows.Media.Color>(this.Toolbar_ColorChanged));
            this.toolbar.RemoveStrokeThicknessChanged(new System.EventHandler<double>(this.Toolbar_LineWidthChanged));
            this.toolbar.RemoveResetRequested(new System.EventHandler(this.Toolbar_ResetRequested));
            this.undoHistory?.Unsubscribe();
            this.undoHistory?.ClearHistory();
            System.IDisposable disposable = this.calibrationImage as System.IDisposable;
            if (disposable != null) {
                disposable.Dispose();
            }
            this.calibrationImage = null;
            Serilog.Log.Information("=== ScopeMate Closed ===");
        }

        private void Toolbar_ResetRequested(object sender, System.EventArgs e) {
            this.overlayTool?.Reset();
        }

        private void RotateLeftButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.RotateImage(-90);
        }

        private void RotateRightButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.RotateImage(90);
        }

        /// <summary>
        /// Turns the image by a quarter turn around its centre and refits it to the canvas. At 90
        /// or 270 degrees the bitmap's width and height swap for the fit, while the element keeps
        /// the bitmap's own proportions, because the rotation is applied only at render time.
        /// Without an image nothing happens.
        /// </summary>
        private void RotateImage(double angleDelta) {
            if (this.calibrationImage == null) {
                return;
            }
            System.Windows.Media.RotateTransform rotateTransform = this.calibrationImage.RenderTransform as System.Windows.Media.RotateTransform;
            if (rotateTransform == null) {
                rotateTransform = new System.Windows.Media.RotateTransform(0);
                this.calibrationImage.RenderTransform = rotateTransform;
                this.calibrationImage.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            }
            // The remainder keeps the sign, so the first left turn gives -90; the absolute value
            // below treats that the same as 90.
            rotateTransform.Angle = (rotateTransform.Angle + angleDelta) % 360;
            System.Windows.Media.Imaging.BitmapSource bitmapSource = this.calibrationImage.Source as System.Windows.Media.Imaging.BitmapSource;
            if (bitmapSource == null) {
                return;
            }
            double angle = System.Math.Abs(rotateTransform.Angle % 360);
            double tolerance = 0.0001;
            bool isRotated90or270 = System.Math.Abs(angle - 90) < tolerance || System.Math.Abs(angle - 270) < tolerance;
            double actualWidth = this.drawingCanvas.ActualWidth;
            double actualHeight = this.drawingCanvas.ActualHeight;
            // For example, a 1200 by 800 canvas and a 2400 by 1200 image turned 90 degrees fit as
            // 1200 by 2400, so the scale is 1/3. The element becomes 800 by 400 at left 200 and
            // top 200, and it shows 400 wide and 800 tall.
            double naturalWidth = (isRotated90or270 ? bitmapSource.PixelHeight : bitmapSource.PixelWidth);
            double naturalHeight = (isRotated90or270 ? bitmapSource.PixelWidth : bitmapSource.PixelHeight);
            double scaleX = actualWidth / naturalWidth;
            double scaleY = actualHeight / naturalHeight;
            double scale = System.Math.Min(scaleX, scaleY);
            this.calibrationImage.Width = bitmapSource.PixelWidth * scale;
            this.calibrationImage.Height = bitmapSource.PixelHeight * scale;
            this.calibrationImage.UpdateLayout();
            this.drawingCanvas.UpdateLayout();
            System.Windows.Controls.Canvas.SetLeft(this.calibrationImage, (actualWidth - this.calibrationImage.Width) / 2);
            System.Windows.Controls.Canvas.SetTop(this.calibrationImage, (actualHeight - this.calibrationImage.Height) / 2);
            Serilog.Log.Information("Rotated image to {Angle} degrees", rotateTransform.Angle);
        }

        /// <summary>
        /// Hand is the error icon in the standard message box.
        /// </summary>
        private void ShowErrorMessage(string message) {
            System.Windows.MessageBox.Show(message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
        }

        /// <summary>
        /// Switches to InCylinder, which resets the canvas if the mode changes, then loads the
        /// image. imagePath is cleared afterwards, so a later save from the close prompt asks for a
        /// new file instead of writing over the source.
        /// </summary>
        internal void OpenImage(string path) {
            this.ChangeMode(ScopemateShared.Models.ModeEnum.InCylinder);
            this.LoadImage(path);
            this.SetImagePath(null);
            Serilog.Log.Information("Calibration image set and editing mode enabled", path);
        }

        /// <summary>
        /// The main window is hidden while the licence callback runs and shown again once it
        /// returns; the callback's result is not used.
        /// </summary>
        private void LicenseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Hide();
            this.ShowLicenseWindow?.Invoke();
            this.Show();
        }

        /// <summary>
        /// Runs before the focused element's own key handlers, so a handled Ctrl+Z or Ctrl+Y never
        /// reaches a text box. The Ctrl test masks the modifiers, so Ctrl+Shift+Z counts as Ctrl+Z.
        /// Each key tries the most local action first, such as text editing, a slope line, or an
        /// overlay drag or pending point, and falls back to the undo history or to cancelling the
        /// drawing.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Z) && ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)) {
                if (this.textTool?.IsEditing() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if (this.textTool?.IsDragging() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && (this.slopeTool?.IsLineSelected() ?? false)) {
                    this.slopeTool.DeleteSelectedLine();
                    e.Handled = true;
                }
                else if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && (this.slopeTool?.IsDrawing() ?? false)) {
                    this.slopeTool.CancelCurrentLine();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.IsDragging() ?? false)) {
                    this.overlayTool.CancelDrag();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.HasPendingPoint() ?? false)) {
                    this.overlayTool.RemovePendingPoint();
                    e.Handled = true;
                }
                else {
                    this.undoHistory?.Undo();
                    e.Handled = true;
                }
            }
            else if ((e.Key == System.Windows.Input.Key.Y) && ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)) {
                if (this.textTool?.IsEditing() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if (this.textTool?.IsDragging() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && (this.slopeTool?.IsLineSelected() ?? false)) {
                    // A picked-up slope line is kept. Only undo removes it.
                    this.undoHistory?.Redo();
                    e.Handled = true;
                }
                else if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && (this.slopeTool?.IsDrawing() ?? false)) {
                    this.slopeTool.CancelCurrentLine();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.IsDragging() ?? false)) {
                    this.overlayTool.CancelDrag();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.HasPendingPoint() ?? false)) {
                    this.overlayTool.RemovePendingPoint();
                    e.Handled = true;
                }
                else {
                    this.undoHistory?.Redo();
                    e.Handled = true;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Escape) {
                if (this.textTool?.IsEditing() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if (this.textTool?.IsDragging() ?? false) {
                    this.textTool.Cancel();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.IsDragging() ?? false)) {
                    this.overlayTool.CancelDrag();
                    e.Handled = true;
                }
                else if ((this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder) && (this.overlayTool?.HasPendingPoint() ?? false)) {
                    this.overlayTool.RemovePendingPoint();
                    e.Handled = true;
                }
                else {
                    this.CancelCurrentDrawingOperation();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Right-click works as a step back, ignoring the margin bands. It first cancels an
        /// unfinished slope line, then a pending overlay point, then any active tool. Only those
        /// cases mark the event handled; otherwise the click goes on to the selection tool and the
        /// context menu.
        /// </summary>
        private void DrawingCanvas_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            System.Windows.Controls.Canvas canvas = sender as System.Windows.Controls.Canvas;
            System.Windows.Point point = e.GetPosition(canvas);
            bool isInLeftArea = point.X <= 10;
            bool isInBottomArea = point.Y >= (canvas.ActualHeight - 10);
            if ((isInLeftArea || isInBottomArea)) {
                return;
            }
            if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && (this.slopeTool?.IsDrawing() ?? false)) {
                this.slopeTool.CancelCurrentLine();
                e.Handled = true;
            }
            else if (this.GetMode() == ScopemateShared.Models.ModeEnum.InCylinder && (this.overlayTool?.HasPendingPoint() ?? false)) {
                this.overlayTool.RemovePendingPoint();
                e.Handled = true;
            }
            else if (this.toolbar.GetTool() != Scopemate.Models.ToolEnum.None) {
                this.CancelCurrentDrawingOperation();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels every tool's unfinished work. An open rectangle loses its preview and start
        /// point. An edit in progress is ended without recording an undo step, so its changes stay
        /// but cannot be undone. The tool is then set to None.
        /// </summary>
        private void CancelCurrentDrawingOperation() {
            this.penTool?.CancelStroke();
            this.lineTool?.CancelPreview();
            this.arrowTool?.CancelPreview();
            this.textTool?.Cancel();
            this.slopeTool?.CancelCurrentLine();
            if (this.toolbar.GetTool() == Scopemate.Models.ToolEnum.Rectangle) {
                if (this.rectangleState.GetStartPoint().HasValue && !(this.rectangleState.GetEndPoint().HasValue)) {
                    if (this.drawingCanvas.Children.Contains(this.rectangleState.GetPreviewRectangle())) {
                        this.drawingCanvas.Children.Remove(this.rectangleState.GetPreviewRectangle());
                    }
                    this.rectangleState.SetStartPoint(null);
                }
                else {
                    this.rectangleState.SetEditingRectangle(null);
                    this.rectangleState.SetHandle(Scopemate.Models.RectangleEnum.None);
                }
            }
            this.toolbar.GetTool();
            this.toolbar.SetTool(Scopemate.Models.ToolEnum.None);
            this.toolbar.UpdateToolButtons();
        }

        /// <summary>
        /// Starts a selection only when the preview handler above did not already consume the
        /// click.
        /// </summary>
        private void DrawingCanvas_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.selectionTool?.HandleMouseRightButtonDown(sender, e);
        }

        /// <summary>
        /// Once a selection is done the window goes back to its fake-maximized state.
        /// </summary>
        private void OnSelectionFinished() {
            this.ApplyFakeMaximized(true);
            this.UpdateCollapseButton();
        }

        private void DrawingCanvas_SelectionMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            this.selectionTool?.HandleMouseMove(sender, e);
        }

        private void DrawingCanvas_SelectionMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.selectionTool?.HandleMouseUp(sender, e);
        }

        private void Toolbar_FontSizeChanged(object sender, int size) {
            this.textTool?.SetFontSize(size);
            Serilog.Log.Debug("Font size changed to {Size}", size);
        }

        private void Toolbar_FontChanged(object sender, System.Windows.Media.FontFamily font) {
            this.textTool?.SetFontFamily(font);
            Serilog.Log.Debug("Font changed to {Font}", font.Source);
        }

        private void Toolbar_ColorChanged(object sender, System.Windows.Media.Color color) {
            this.textTool?.SetColor(color);
            Serilog.Log.Debug("Color changed to {Color}", color);
        }

        /// <summary>
        /// The incoming width is clamped by LineWidth, while the log shows the value as it was
        /// sent.
        /// </summary>
        private void Toolbar_LineWidthChanged(object sender, double width) {
            this.LineWidth = width;
            Serilog.Log.Debug("Line width changed to {Width}", width);
        }

        /// <summary>
        /// Read fresh from the licence service on each access, since no change notification is
        /// raised for it.
        /// </summary>
        public bool IsOverlaysEnabled {
            get {
                return LicenseService2.IsModuleActivated(FeatureFlag.Overlays);
            }
        }

        /// <summary>
        /// Returns a notice when overlays are not enabled and null otherwise, so no tooltip shows
        /// when the feature is available.
        /// </summary>
        public string OverlaysToolTip {
            get {
                if (!this.IsOverlaysEnabled) {
                    return StringTable.Get(1956469379);
                }
                return null;
            }
        }

        /// <summary>
        /// False when there is no history; kept current through UndoHistory_PropertyChanged.
        /// </summary>
        public bool CanUndo {
            get {
                return this.undoHistory?.CanUndo ?? false;
            }
        }

        public bool CanRedo {
            get {
                return this.undoHistory?.CanRedo ?? false;
            }
        }

        private void UndoButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.undoHistory?.Undo();
        }

        private void RedoButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.undoHistory?.Redo();
        }

        /// <summary>
        /// In SlopeAngle mode Escape drops currentLine while isDrawingLine is set. This handler
        /// runs after the window-level preview handler, which marks Escape handled.
        /// </summary>
        private void DrawingCanvas_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            try {
                if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && this.isDrawingLine && e.Key == System.Windows.Input.Key.Escape) {
                    e.Handled = true;
                    if (this.drawingCanvas.Children.Contains(this.currentLine)) {
                        this.drawingCanvas.Children.Remove(this.currentLine);
                    }
                    this.isDrawingLine = false;
                    Serilog.Log.Information("Slope line drawing cancelled via the Esc button and dashed line removed.");
                }
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "Error handling KeyDown event");
                this.ShowErrorMessage("Error handling keyboard input. Please try again.");
            }
        }

        /// <summary>
        /// Suppresses the context menu inside the margin bands. In SlopeAngle mode it drops an
        /// unfinished currentLine, and when a tool is active it cancels that tool and suppresses
        /// the menu, so the menu only opens while no tool is selected.
        /// </summary>
        private void DrawingCanvas_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e) {
            if (sender is System.Windows.Controls.Canvas canvas) {
                System.Windows.Point point = System.Windows.Input.Mouse.GetPosition(canvas);
                bool isInLeftArea = point.X <= 10;
                bool isInBottomArea = point.Y >= (canvas.ActualHeight - 10);
                if ((isInLeftArea || isInBottomArea)) {
                    e.Handled = true;
                    return;
                }
            }
            if (this.GetMode() == ScopemateShared.Models.ModeEnum.SlopeAngle && this.isDrawingLine) {
                e.Handled = true;
                if (this.drawingCanvas.Children.Contains(this.currentLine)) {
                    this.drawingCanvas.Children.Remove(this.currentLine);
                }
                this.isDrawingLine = false;
            }
            if (this.toolbar.GetTool() != Scopemate.Models.ToolEnum.None) {
                this.CancelCurrentDrawingOperation();
                e.Handled = true;
            }
        }

        /// <summary>
        /// With no image being edited, this raises closeRequested straight away and leaves the
        /// actual closing to its subscribers.
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (this.EditingImage) {
                // Cancel aborts the close, and so does a Yes whose save fails. Otherwise Yes and No
                // both leave editing mode before closeRequested fires.
                switch (System.Windows.MessageBox.Show("You are still editing an image. Would you like to save this image?", "Unfinished Editing", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question)) {
                    case System.Windows.MessageBoxResult.Yes:
                        // If the image has no path, the user is asked for one. A cancelled dialog
                        // sets no path and falls into the failure branch below.
                        if (string.IsNullOrEmpty(this.GetImagePath())) {
                            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog {
                                Filter = "PNG Files (*.png)|*.png",
                                Title = "Save Edited Image",
                                FileName = "edited_image"
                            };
                            if (saveFileDialog.ShowDialog() == true) {
                                this.SetImagePath(saveFileDialog.FileName);
                            }
                        }
                        if (string.IsNullOrEmpty(this.GetImagePath())) {
                            this.ShowErrorMessage("Saving image has failed.");
                            Serilog.Log.Warning("ShowToolMenu => PublicFunctions.MenuText => Editing Image canceled. Image reference can't be found anymore - DID SOMETHING GO WRONG???");
                            return;
                        }
                        this.SaveEditedImage();
                        // A failed save shows its error and keeps editing mode on, so the close
                        // stops and the image is kept.
                        if (this.EditingImage) {
                            return;
                        }
                        break;
                    case System.Windows.MessageBoxResult.No:
                        this.EditingImage = false;
                        break;
                    case System.Windows.MessageBoxResult.Cancel:
                        return;
                }
            }
            this.closeRequested?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Throws when no secondary window can be produced, which the first catch reports. An image
        /// still being edited is discarded without a save prompt before this window hides and the
        /// secondary window shows.
        /// </summary>
        private void SecondaryWindowButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                if (this.GetSecondaryWindow() == null) {
                    throw new System.InvalidProgramException($"Calibration of component {nameof(MainWindow)} was not initializered properly as a (Lokalizator) was found.");
                }
                if (this.EditingImage) {
                    this.DeleteCalibrationImage();
                }
                ViewNavigator.Navigate(this.GetSecondaryWindow());
                this.Hide();
                this.GetSecondaryWindow().Show();
                Serilog.Log.Information("Moved to Lokalizator");
            }
            catch (System.InvalidProgramException exception) {
                Serilog.Log.Error(exception, "VisaTabButton_Click => PublicFunctions.MenuText => InvalidProgramException");
                this.ShowErrorMessage("Calibration failed to load (Lokalizator menu missing).");
            }
            catch (System.Exception exception) {
                Serilog.Log.Error(exception, "VisaTabButton_Click => PublicFunctions.MenuText => Exception");
                this.ShowErrorMessage("Something went wrong while loading menu page.");
            }
        }

        /// <summary>
        /// Only CanUndo and CanRedo are relayed; other property names from the history are ignored.
        /// </summary>
        private void UndoHistory_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == "CanUndo") {
                this.RaisePropertyChanged("CanUndo");
            }
            else if (e.PropertyName == "CanRedo") {
                this.RaisePropertyChanged("CanRedo");
            }
        }

        /// <summary>
        /// Given to the chart host as providers, so each call returns whatever chart exists now,
        /// null before its first show.
        /// </summary>
        private PistonChartView GetPistonChart() {
            return this.pistonChart;
        }

        private PhaseRulerView GetPhaseRuler() {
            return this.phaseRuler;
        }

        /// <summary>
        /// Passed to WindowHelper.Cleanup in OnClosed; it only clears the host's selection.
        /// </summary>
        private void ResetChartHost() {
            this.chartHost.ClearSelection();
        }
    }
}
