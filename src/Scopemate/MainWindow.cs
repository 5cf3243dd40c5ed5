/*
 * Declares the window's fields and constructor and handles canvas input: a mouse-down dispatcher,
 * two-click drafts for lines and rectangles, freehand pen strokes, text boxes that become text
 * blocks, and slope-angle measurements made of a line, a label and two markers. A first click
 * stores a draft point or flag in _temporaryLineStartPoint, _spanPair or _isSlopeDrawing, mouse
 * moves draw a preview from it, and a second click builds the final shape and clears the draft.
 * Each finished shape gets its own click handler, and the selected tool decides whether a click on
 * it selects, edits, attaches or erases it. In InCylinder mode with no tool selected, clicks and
 * moves go to _yAxisDrawing; the ClearCanvas and CancelCurrentOperation methods undo this state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Serilog;
using Scopemate.Models;
using ScopemateShared.Models;
using Scopemate.Helpers;

namespace Scopemate
{
#pragma warning disable CS8618 // Non-nullable variable must contain a non-null value when exiting constructor. Consider declaring as nullable.
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal sealed partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Fields

        private Point _slopeStartPoint;
        private Point _slopeEndPoint;
        private bool _isSlopeDrawing;
        /// <summary>
        /// Offsets from the pointer to the line's first end, the label, the start marker and the
        /// end marker, in that order, captured when a move starts.
        /// </summary>
        private readonly Vector[] _slopeDragOffsets = new Vector[4];
        private bool _isMovingSlopeLine;
        /// <summary>
        /// One entry per finished angle, holding its line, angle label, start marker and end
        /// marker.
        /// </summary>
        private readonly List<Tuple<Line, TextBlock, Ellipse, Ellipse>> _slopeAngleLines = new List<Tuple<Line, TextBlock, Ellipse, Ellipse>>();
        /// <summary>
        /// A single Line reused as the preview for every line draft.
        /// </summary>
        private readonly Line _previewLine = new Line();
        /// <summary>
        /// When set, this text block is moved to the pointer on each mouse move and no tool preview
        /// runs.
        /// </summary>
        private TextBlock? _attachedTextBlock;
        private ModeEnum _currentMode;
        private readonly List<Rectangle> _rectangles = new List<Rectangle>();
        private readonly List<Path> _penStrokes = new List<Path>();
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Which end of _selectedLine follows the pointer; with None, neither end moves.
        /// </summary>
        private LineEnum _lineEndpoint;
        /// <summary>
        /// A start point without an end point means a line draft is in progress. Both are null
        /// between drafts.
        /// </summary>
        private Point? _temporaryLineStartPoint;
        private Point? _temporaryLineEndPoint;
        private Line? _selectedLine;
        /// <summary>
        /// Holds the rectangle draft corners, the reused draft rectangle, and the rectangle and
        /// edge chosen for resizing.
        /// </summary>
        private readonly SpanPairState _spanPair = new SpanPairState();
        private string _angleText = string.Empty;
        /// <summary>
        /// A single Line reused as the preview for every angle draft.
        /// </summary>
        private readonly Line _slopePreviewLine = new Line();
        private Ellipse? _slopeStartMarker;
        private Path? _drawingPenStroke;
        /// <summary>
        /// The mouse-down point. DrawPenMovement uses it as the start of a stroke's first figure.
        /// </summary>
        private Point _penLastPoint;
        private bool _isPenDrawing;
        /// <summary>
        /// The photo shown under the drawings, or null when none is loaded.
        /// </summary>
        private Image? uiImg;
        private bool _editingImage;
        private Func<bool>? _showLicenseWindow;
        private readonly List<GuideLine> _guides = new List<GuideLine>();
        private GuideLine? _draggedGuide;
        private Rectangle? _leftGuideZone;
        private Rectangle? _bottomGuideZone;
        private PistonChartEditor? _pistonChartEditor;
        private PhaseRulerEditor? _phaseRulerEditor;
        /// <summary>
        /// The default width of 3 lies inside the 1..14 range that the LineWidth setter enforces.
        /// </summary>
        private double _lineWidth = 3;
        private readonly YAxisDrawingController _yAxisDrawing;

        #endregion

        /// <summary>
        /// DataContext is the window itself so XAML bindings read its properties. The y-axis
        /// callback keeps the toolbar's Calculate state current. Toolbar events subscribed here are
        /// removed in OnClosed.
        /// </summary>
        internal MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            _yAxisDrawing = new YAxisDrawingController();
            _yAxisDrawing.SetStateChangedCallback(OnYAxisDrawingChanged);

            Loaded += Window_Loaded;
            StateChanged += MainWindow_StateChanged;
            Log.Information("Main window created");

            PreviewKeyDown += MainWindow_PreviewKeyDown;
            CanvasArea.PreviewMouseRightButtonDown += CanvasArea_PreviewMouseRightButtonDown;
            CanvasArea.Loaded += CanvasArea_Loaded;
            // The lambda keeps the guide strips matching the canvas size.
            CanvasArea.SizeChanged += (s, e) => UpdateGuideZones();
            CanvasArea.MouseRightButtonDown += CanvasArea_MouseRightButtonDown;
            CanvasArea.MouseMove += CanvasArea_GuideMouseMove;
            CanvasArea.MouseLeftButtonUp += CanvasArea_GuideMouseLeftButtonUp;

            toolbar.FontSizeChanged += Toolbar_FontSizeChanged;
            toolbar.FontFamilyChanged += Toolbar_FontFamilyChanged;
            toolbar.ColorChanged += Toolbar_ColorChanged;
            toolbar.LineWidthChanged += Toolbar_LineWidthChanged;
            toolbar.ResetRequested += Toolbar_ResetRequested;
        }

        #region Mouse Event Handlers

        /// <summary>
        /// Focus goes to the canvas so its key events and Escape handling work after a click. On a
        /// 900-high canvas a click at Y 895 or X 8 falls in a guide strip and is ignored. The mode
        /// step and the tool switch both run, so in SlopeAngle an Eraser click is handled by both.
        /// </summary>
        void MainCanvas_HandleMouseDown(object? sender, MouseButtonEventArgs evt)
        {
            try
            {
                Keyboard.Focus(CanvasArea);

                var position = evt.GetPosition(CanvasArea);

                // Clicks in the guide zones along the left and bottom edges are not drawing input
                var canvasHeight = CanvasArea.ActualHeight;

                if (position.X <= 10 || position.Y >= (canvasHeight - 10))
                {
                    return;
                }

                if (CurrentMode == ModeEnum.SlopeAngle)
                {
                    HandleSlopeAngleMouseDown(sender, evt);
                }
                else if (CurrentMode == ModeEnum.InCylinder && toolbar.SelectedTool == ToolEnum.None)
                {
                    _yAxisDrawing.HandleMouseDown(evt, CanvasArea, toolbar);
                }

                switch (toolbar.SelectedTool)
                {
                    case ToolEnum.Pen:
                        SetupPenDrawing(evt);
                        break;
                    case ToolEnum.Text:
                        SetupTextDrawing(evt);
                        break;
                    case ToolEnum.Rectangle:
                        SetupRectangleDrawing(evt);
                        break;
                    case ToolEnum.Line:
                        SetupLineDrawing(evt);
                        break;
                    case ToolEnum.Eraser:
                        HandleEraser(evt);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in MainCanvas_MouseDown");
                ShowErrorMessage("Error occurred while trying draw, restart draw if new tools won't");
            }
        }

        /// <summary>
        /// Erases pen strokes only. Lines, rectangles, text and angles are erased through their own
        /// click handlers.
        /// </summary>
        private void HandleEraser(MouseButtonEventArgs evt)
        {
            Point position = evt.GetPosition(CanvasArea);
            RemoveIntersectingPenStrokes(position);
        }

        /// <summary>
        /// The stroke is added to the canvas and to _penStrokes at mouse-down with an empty
        /// geometry; DrawPenMovement adds points on each move. A click without any movement leaves
        /// an empty path.
        /// </summary>
        private void SetupPenDrawing(MouseButtonEventArgs evt)
        {
            _isPenDrawing = true;
            _penLastPoint = evt.GetPosition(CanvasArea);

            _drawingPenStroke = new Path
            {
                Stroke = CreateCurrentCanvasLineBrush(),
                StrokeThickness = LineWidth,
                Data = new PathGeometry()
            };

            CanvasArea.Children.Add(_drawingPenStroke);
            _penStrokes.Add(_drawingPenStroke);
        }

        /// <summary>
        /// Clicks alternate: the first one stores the start and the second one builds the line.
        /// </summary>
        private void SetupLineDrawing(MouseButtonEventArgs evt)
        {
            if (_temporaryLineStartPoint == null)
            {
                BeginLineDraft(evt);
            }
            else
            {
                FinishLineDraft(evt);
            }
        }

        private void FinishLineDraft(MouseButtonEventArgs evt)
        {
            try
            {
                _temporaryLineEndPoint = evt.GetPosition(CanvasArea);

                if (_temporaryLineStartPoint != null && _temporaryLineEndPoint != null)
                {
                    // The line takes the toolbar colour and width as they are at the second click,
                    // not as they were when the draft began.
                    var line = ScopemateGeometry.CreateLineWithBounds(
                        _temporaryLineStartPoint.Value,
                        _temporaryLineEndPoint.Value,
                        toolbar.SelectedColor,
                        LineWidth);

                    // Attaching the handler lets the eraser and the Line tool act on this line
                    // later; ClearCanvas detaches it again.
                    line.MouseLeftButtonDown += Line_HandleLeftMouseDown;
                    _lines.Add(line);

                    if (_previewLine != null)
                    {
                        CanvasArea.Children.Remove(_previewLine);
                    }

                    CanvasArea.Children.Add(line);
                    Log.Information(
                        "Line draft finished: Start {Start}, End {End}",
                        _temporaryLineStartPoint, _temporaryLineEndPoint);

                    // Clean up temporary drawing but keep the line
                    _temporaryLineStartPoint = null;
                    _temporaryLineEndPoint = null;

                    // Restores the panels that BeginLineDraft hid.
                    toolbar.ToolButtonsPanel.Visibility = Visibility.Visible;
                    toolbar.OptionsPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error finishing line draft");
                ShowErrorMessage("Failed to finish line draft");
            }
        }

        /// <summary>
        /// The toolbar panels stay hidden until the draft is finished or cancelled.
        /// </summary>
        private void BeginLineDraft(MouseButtonEventArgs evt)
        {
            _temporaryLineStartPoint = evt.GetPosition(CanvasArea);
            toolbar.ToolButtonsPanel.Visibility = Visibility.Hidden;
            toolbar.OptionsPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// With both corners set, a click does nothing. FinishSpanDraft clears both corners right
        /// away, so the next click starts a new rectangle.
        /// </summary>
        private void SetupRectangleDrawing(MouseButtonEventArgs evt)
        {
            if (!_spanPair.FirstCornerInAuthoredSpace.HasValue)
            {
                BeginSpanDraft(evt);
            }
            else if (!_spanPair.SecondCornerInAuthoredSpace.HasValue)
            {
                FinishSpanDraft(evt);
            }
        }

        /// <summary>
        /// Width and height are absolute values and the top-left corner is the per-axis minimum, so
        /// the drag direction does not matter. First (300,200) and second (100,250) give left 100,
        /// top 200, width 200, height 50.
        /// </summary>
        private void FinishSpanDraft(MouseButtonEventArgs evt)
        {
            try
            {
                _spanPair.SecondCornerInAuthoredSpace = evt.GetPosition(CanvasArea);

                if (!_spanPair.FirstCornerInAuthoredSpace.HasValue || !_spanPair.SecondCornerInAuthoredSpace.HasValue)
                    return;

                var width = Math.Abs(_spanPair.SecondCornerInAuthoredSpace.Value.X - _spanPair.FirstCornerInAuthoredSpace.Value.X);
                var height = Math.Abs(_spanPair.SecondCornerInAuthoredSpace.Value.Y - _spanPair.FirstCornerInAuthoredSpace.Value.Y);

                var rectangle = new Rectangle
                {
                    Stroke = CreateCurrentCanvasLineBrush(),
                    StrokeThickness = LineWidth,
                    Width = width,
                    Height = height
                };

                rectangle.MouseLeftButtonDown += Rectangle_HandleLeftMouseDown;

                Canvas.SetTop(rectangle,
                    Math.Min(_spanPair.FirstCornerInAuthoredSpace.Value.Y, _spanPair.SecondCornerInAuthoredSpace.Value.Y));
                Canvas.SetLeft(rectangle,
                    Math.Min(_spanPair.FirstCornerInAuthoredSpace.Value.X, _spanPair.SecondCornerInAuthoredSpace.Value.X));

                // The preview is swapped for the final rectangle; the draft rectangle object
                // itself stays for reuse.
                if (CanvasArea.Children.Contains(_spanPair.RectangleInProgress))
                {
                    CanvasArea.Children.Remove(_spanPair.RectangleInProgress);
                }

                CanvasArea.Children.Add(rectangle);
                _rectangles.Add(rectangle);

                // Clean up temporary drawing but keep the rectangle
                _spanPair.FirstCornerInAuthoredSpace = null;
                _spanPair.SecondCornerInAuthoredSpace = null;

                toolbar.ToolButtonsPanel.Visibility = Visibility.Visible;
                toolbar.OptionsPanel.Visibility = Visibility.Visible;
                Log.Information("Rectangle drawing completed and finalized");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while finishing rectangle drawing");
                ShowErrorMessage("Error occurred while drawing rectangle, try again");
            }
        }

        private void BeginSpanDraft(MouseButtonEventArgs e)
        {
            try
            {
                _spanPair.FirstCornerInAuthoredSpace = e.GetPosition(CanvasArea);
                toolbar.ToolButtonsPanel.Visibility = Visibility.Hidden;
                toolbar.OptionsPanel.Visibility = Visibility.Hidden;
                Log.Information("Rectangle drawing started at position: {Position}", _spanPair.FirstCornerInAuthoredSpace);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error starting rectangle drawing");
                ShowErrorMessage("Error happened while trying to draw rect, try again");
            }
        }

        /// <summary>
        /// A box opens at the click point in the toolbar's colour and font, with a backing that
        /// contrasts with that colour. The fallbacks apply only when toolbar is null. Return
        /// commits the text and Escape discards the box.
        /// </summary>
        private void SetupTextDrawing(MouseButtonEventArgs evt)
        {
            var textBox = new TextBox
            {
                Foreground = CreateCurrentCanvasLineBrush(),
                Background = CreateCanvasContrastBackgroundBrush(),
                FontFamily = toolbar?.SelectedFontFamily ?? new System.Windows.Media.FontFamily("Global User Interface"),
                FontSize = toolbar?.SelectedFontSize ?? 24
            };

            var position = evt.GetPosition(CanvasArea);
            Canvas.SetTop(textBox, position.Y);
            Canvas.SetLeft(textBox, position.X);

            textBox.KeyDown += TextBox_KeyDown;
            CanvasArea.Children.Add(textBox);
            textBox.Focus();
        }

        /// <summary>
        /// Return turns the box into a text block at the box's own position, then focus goes back
        /// to the canvas.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            var left = Canvas.GetLeft(textBox);
            var top = Canvas.GetTop(textBox);

            if (e.Key == Key.Return)
            {
                CommitTextBox(textBox, left, top);
                Keyboard.Focus(CanvasArea);
            }
            else if (e.Key == Key.Escape)
            {
                CanvasArea.Children.Remove(textBox);
                Keyboard.Focus(CanvasArea);
            }
        }

        /// <summary>
        /// Removing and re-adding moves the element to the end of Children, which draws it above
        /// siblings with the same ZIndex. It also adds an element that was not on the canvas yet.
        /// </summary>
        private void BringToFront(UIElement? element)
        {
            if (element == null)
                return;

            CanvasArea.Children.Remove(element);
            CanvasArea.Children.Add(element);
        }

        /// <summary>
        /// Releasing the button ends any pen stroke, so the next move adds no points.
        /// </summary>
        private void CanvasArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _yAxisDrawing.HandleMouseUp();
            _isPenDrawing = false;
        }

        /// <summary>
        /// Escape here drops an unfinished angle's preview line and start marker, leaving finished
        /// angles alone.
        /// </summary>
        private void CanvasArea_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (CurrentMode == ModeEnum.SlopeAngle && _isSlopeDrawing && e.Key == Key.Escape)
                {
                    e.Handled = true;
                    if (CanvasArea.Children.Contains(_slopePreviewLine))
                        CanvasArea.Children.Remove(_slopePreviewLine);
                    if (CanvasArea.Children.Contains(_slopeStartMarker))
                        CanvasArea.Children.Remove(_slopeStartMarker);
                    _isSlopeDrawing = false;
                    Log.Information("Escape pressed - canceling slope angle drawing");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling key press on the canvas");
                ShowErrorMessage("Error occurred while handling the key press");
            }
        }

        #endregion

        #region Slope Angle

        /// <summary>
        /// With the Eraser, a click cancels an unfinished angle. With no tool, clicks alternate
        /// between starting and finishing an angle. Other tools leave angles alone.
        /// </summary>
        private void HandleSlopeAngleMouseDown(object? sender, MouseButtonEventArgs evt)
        {
            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                if (sender is Line line && CanvasArea.Children.Contains(line))
                {
                    CanvasArea.Children.Remove(line);
                }
                // Once an angle is finished, its start marker belongs to it and stays.
                if (_isSlopeDrawing && _slopeStartMarker != null && CanvasArea.Children.Contains(_slopeStartMarker))
                {
                    CanvasArea.Children.Remove(_slopeStartMarker);
                }
                _isSlopeDrawing = false;
                return;
            }

            if (toolbar.SelectedTool == ToolEnum.None)
            {
                if (!_isSlopeDrawing)
                {
                    BeginSlopeAngle(evt);
                    return;
                }
                FinishSlopeAngle(evt);
            }
        }

        /// <summary>
        /// The 10-unit marker is offset by half its size (5) so it is centred on the click. The
        /// preview line appears once the mouse moves.
        /// </summary>
        private void BeginSlopeAngle(MouseButtonEventArgs evt)
        {
            _slopeStartPoint = evt.GetPosition(CanvasArea);
            _slopeStartMarker = ScopemateGeometry.CreateEndpointMarker(_slopeStartPoint, 10, toolbar.SelectedColor);
            Canvas.SetTop(_slopeStartMarker, _slopeStartPoint.Y - 5);
            Canvas.SetLeft(_slopeStartMarker, _slopeStartPoint.X - 5);
            CanvasArea.Children.Add(_slopeStartMarker);
            _isSlopeDrawing = true;
        }

        /// <summary>
        /// The end marker, the final line and the label are added, and the four parts are stored as
        /// one entry in _slopeAngleLines.
        /// </summary>
        private void FinishSlopeAngle(MouseButtonEventArgs evt)
        {
            _slopeEndPoint = evt.GetPosition(CanvasArea);

            var endMarker = ScopemateGeometry.CreateEndpointMarker(_slopeEndPoint, 10, toolbar.SelectedColor);
            Canvas.SetTop(endMarker, _slopeEndPoint.Y - 5);
            Canvas.SetLeft(endMarker, _slopeEndPoint.X - 5);
            CanvasArea.Children.Add(endMarker);

            var line = ScopemateGeometry.CreateLineWithBounds(_slopeStartPoint, _slopeEndPoint, toolbar.SelectedColor, LineWidth);
            if (CanvasArea.Children.Contains(_slopePreviewLine))
            {
                CanvasArea.Children.Remove(_slopePreviewLine);
            }
            CanvasArea.Children.Add(line);
            _isSlopeDrawing = false;

            // The measured angle, with one decimal, comes from GeometryMath.AngleBetween applied
            // to the two clicked points.
            AngleText = string.Format("{0:F1}°", GeometryMath.AngleBetween(_slopeStartPoint, _slopeEndPoint));
            var textBlock = ScopemateGeometry.CreateTextBlock(AngleText, toolbar.SelectedColor, null, null);

            // The label sits at the line's midpoint, shifted 48 left unless exactly one of X1 > X2
            // and Y1 > Y2 holds. X1,Y1 = 100,100 and X2,Y2 = 300,300 meet neither test, so the
            // offset is 48 and the label lands at left 152, top 200.
            int offset = (line.X1 > line.X2) ^ (line.Y1 > line.Y2) ? 0 : 48;
            Canvas.SetTop(textBlock, (line.Y1 + line.Y2) / 2);
            Canvas.SetLeft(textBlock, (line.X1 + line.X2) / 2 - offset);
            textBlock.MouseDown += SlopeTextBlock_HandleMouseDown;
            CanvasArea.Children.Add(textBlock);

            // _slopeStartMarker still refers to this marker after the angle is stored; the next
            // BeginSlopeAngle replaces it.
            _slopeAngleLines.Add(new Tuple<Line, TextBlock, Ellipse, Ellipse>(line, textBlock, _slopeStartMarker!, endMarker));
            line.MouseLeftButtonDown += SlopeLine_HandleLeftMouseDown;
        }

        /// <summary>
        /// With the Eraser, the whole angle is removed. With no tool, the first click picks the
        /// angle up and the next click drops it. The event is marked handled so bubbling handlers
        /// that ignore handled events do not also treat this as a canvas click.
        /// </summary>
        private void SlopeLine_HandleLeftMouseDown(object sender, MouseButtonEventArgs evt)
        {
            var line = sender as Line;

            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                var slopeAngle = _slopeAngleLines.FirstOrDefault(x => x.Item1 == line);
                RemoveSlopeAngle(slopeAngle);

                if (line != null)
                {
                    line.MouseLeftButtonDown -= SlopeLine_HandleLeftMouseDown;
                    if (CanvasArea.Children.Contains(line))
                    {
                        CanvasArea.Children.Remove(line);
                    }
                }
            }
            else if (toolbar.SelectedTool == ToolEnum.None)
            {
                if (!_isMovingSlopeLine)
                {
                    SelectedSlopeLine = _slopeAngleLines.FirstOrDefault(x => x.Item1 == line);
                    BeginSlopeLineMove(evt.GetPosition(CanvasArea));
                    _isMovingSlopeLine = true;
                }
                else
                {
                    _isMovingSlopeLine = false;
                    SelectedSlopeLine = null;
                }
            }

            evt.Handled = true;
        }

        /// <summary>
        /// Stores each part's offset from the pointer at pickup. A line starting at (200,150)
        /// clicked at (250,160) gets offset (-50,-10).
        /// </summary>
        private void BeginSlopeLineMove(Point position)
        {
            if (SelectedSlopeLine == null)
                return;

            _isMovingSlopeLine = true;
            _slopeDragOffsets[0] = new Vector(
                SelectedSlopeLine.Item1.X1 - position.X,
                SelectedSlopeLine.Item1.Y1 - position.Y);
            _slopeDragOffsets[1] = new Vector(
                Canvas.GetLeft(SelectedSlopeLine.Item2) - position.X,
                Canvas.GetTop(SelectedSlopeLine.Item2) - position.Y);
            _slopeDragOffsets[2] = new Vector(
                Canvas.GetLeft(SelectedSlopeLine.Item3) - position.X,
                Canvas.GetTop(SelectedSlopeLine.Item3) - position.Y);
            _slopeDragOffsets[3] = new Vector(
                Canvas.GetLeft(SelectedSlopeLine.Item4) - position.X,
                Canvas.GetTop(SelectedSlopeLine.Item4) - position.Y);
        }

        /// <summary>
        /// The line's new first end is pointer plus offset. The difference from the old first end
        /// is added to both ends, so length and angle stay the same. With offset (-50,-10) and the
        /// pointer at (300,200), the first end goes from (200,150) to (250,190), a shift of
        /// (50,40).
        /// </summary>
        private void MoveSelectedSlopeLine(Point position)
        {
            try
            {
                if (!_isMovingSlopeLine || SelectedSlopeLine == null)
                    return;

                var line = SelectedSlopeLine.Item1;
                double newX1 = position.X + _slopeDragOffsets[0].X;
                double newY1 = position.Y + _slopeDragOffsets[0].Y;
                double deltaX = newX1 - line.X1;
                double deltaY = newY1 - line.Y1;

                line.X1 += deltaX;
                line.Y1 += deltaY;
                line.X2 += deltaX;
                line.Y2 += deltaY;
                BringToFront(line);

                UIElement[] attachedElements = { SelectedSlopeLine.Item2, SelectedSlopeLine.Item3, SelectedSlopeLine.Item4 };
                // Offsets 1..3 belong to the label and the two markers, which are
                // attachedElements[0..2], hence the i - 1.
                for (int i = 1; i < 4; i++)
                {
                    Canvas.SetLeft(attachedElements[i - 1], position.X + _slopeDragOffsets[i].X);
                    Canvas.SetTop(attachedElements[i - 1], position.Y + _slopeDragOffsets[i].Y);
                    BringToFront(attachedElements[i - 1]);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving angle measurement");
                ShowErrorMessage("Failed to move angle measurement");
            }
        }

        /// <summary>
        /// With the Eraser, the label's whole angle is removed. Otherwise a click toggles whether
        /// the label follows the pointer.
        /// </summary>
        private void SlopeTextBlock_HandleMouseDown(object sender, MouseButtonEventArgs evt)
        {
            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                RemoveValue(sender);
            }
            else
            {
                ToggleAttachedTextBlock(sender);
            }
            evt.Handled = true;
        }

        /// <summary>
        /// Clicking the label that already follows the pointer stops it; clicking any other label
        /// makes that one follow.
        /// </summary>
        private void ToggleAttachedTextBlock(object sender)
        {
            if (_attachedTextBlock != (TextBlock)sender)
            {
                _attachedTextBlock = (TextBlock)sender;
                return;
            }
            _attachedTextBlock = null;
        }

        /// <summary>
        /// The label is matched to its entry by reference. A label with no entry yields null, and
        /// RemoveSlopeAngle then does nothing.
        /// </summary>
        private void RemoveValue(object sender)
        {
            try
            {
                var slopeAngleStructures = _slopeAngleLines.FirstOrDefault(x => x.Item2 == (TextBlock)sender);
                RemoveSlopeAngle(slopeAngleStructures);
                Log.Information("Removed angle measurement");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error removing angle measurement");
                ShowErrorMessage("Failed to remove angle measurement");
            }
        }

        /// <summary>
        /// Detaches both handlers, forgets the entry, stops the label following the pointer, and
        /// removes all four parts from the canvas.
        /// </summary>
        private void RemoveSlopeAngle(Tuple<Line, TextBlock, Ellipse, Ellipse>? slopeAngle)
        {
            if (slopeAngle == null)
                return;

            slopeAngle.Item1.MouseLeftButtonDown -= SlopeLine_HandleLeftMouseDown;
            slopeAngle.Item2.MouseDown -= SlopeTextBlock_HandleMouseDown;
            _slopeAngleLines.Remove(slopeAngle);
            if (_attachedTextBlock == slopeAngle.Item2)
                _attachedTextBlock = null;
            CanvasArea.Children.Remove(slopeAngle.Item2);
            CanvasArea.Children.Remove(slopeAngle.Item3);
            CanvasArea.Children.Remove(slopeAngle.Item4);
            CanvasArea.Children.Remove(slopeAngle.Item1);
        }

        #endregion

        #region Shape Editing

        /// <summary>
        /// With the Eraser, a click erases the rectangle; with the Rectangle tool, it toggles
        /// resizing. Any other tool only marks the click handled.
        /// </summary>
        private void Rectangle_HandleLeftMouseDown(object sender, MouseButtonEventArgs evt)
        {
            var rectangle = (Rectangle)sender;
            var position = evt.GetPosition(CanvasArea);

            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                EraseRectangle(rectangle);
            }
            else if (toolbar.SelectedTool == ToolEnum.Rectangle)
            {
                SelectRectangleForResize(position, rectangle);
            }

            evt.Handled = true;
        }

        /// <summary>
        /// The first click picks the rectangle and the edge or corner within 10 units of the click.
        /// The next click on any rectangle ends the resize. The resizing itself happens in
        /// ResizeSelectedRectangle as the mouse moves.
        /// </summary>
        private void SelectRectangleForResize(Point position, Rectangle rectangle)
        {
            try
            {
                if (_spanPair.SelectedRectangle == null)
                {
                    _spanPair.SelectedRectangle = rectangle;
                    _spanPair.ResizeEdge = ScopemateGeometry.GetResizeEdge(position, rectangle, 10);
                    Log.Information("Rectangle selected for resizing at {Position}", position);
                }
                else
                {
                    _spanPair.SelectedRectangle = null;
                    _spanPair.ResizeEdge = RectangleEnum.None;
                    Log.Information("Rectangle resizing finished");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error selecting rectangle");
                ShowErrorMessage("Failed to select rectangle");
            }
        }

        /// <summary>
        /// The handler is detached and the rectangle is taken off both the canvas and _rectangles,
        /// so ClearCanvas will not visit it again.
        /// </summary>
        private void EraseRectangle(Rectangle? rectangle)
        {
            try
            {
                if (rectangle == null)
                    return;

                rectangle.MouseLeftButtonDown -= Rectangle_HandleLeftMouseDown;
                CanvasArea.Children.Remove(rectangle);
                _rectangles.Remove(rectangle);
                Log.Information("Rectangle erased");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error erasing rectangle");
                ShowErrorMessage("Failed to erase rectangle");
            }
        }

        /// <summary>
        /// With the Eraser, a click erases the line; with the Line tool, it toggles selection. The
        /// endpoint test below then runs for every tool, with a 10-unit box around each end and
        /// End1 checked first. Ends at (100,100) and (400,100) clicked at (105,95) give End1.
        /// </summary>
        private void Line_HandleLeftMouseDown(object sender, MouseButtonEventArgs evt)
        {
            var line = (Line)sender;
            var position = evt.GetPosition(CanvasArea);

            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                EraseLine(line);
            }
            else if (toolbar.SelectedTool == ToolEnum.Line)
            {
                if (_selectedLine == null)
                {
                    SelectLine(position, line);
                }
                else
                {
                    _lineEndpoint = LineEnum.None;
                    _selectedLine = null;
                }
            }

            if (Math.Abs(position.X - line.X1) < 10 && Math.Abs(position.Y - line.Y1) < 10)
            {
                _lineEndpoint = LineEnum.End1;
            }
            else if (Math.Abs(position.X - line.X2) < 10 && Math.Abs(position.Y - line.Y2) < 10)
            {
                _lineEndpoint = LineEnum.End2;
            }
            else
            {
                _lineEndpoint = LineEnum.None;
            }

            evt.Handled = true;
        }

        /// <summary>
        /// The end within 10 units of the click, per GeometryMath.IsNear, becomes the one that
        /// follows the pointer. A click on the middle gives None, so the line is selected but
        /// neither end moves.
        /// </summary>
        private void SelectLine(Point position, Line? line)
        {
            try
            {
                if (line == null)
                    return;

                _selectedLine = line;

                if (GeometryMath.IsNear(position, line.X1, line.Y1, 10))
                {
                    _lineEndpoint = LineEnum.End1;
                }
                else if (GeometryMath.IsNear(position, line.X2, line.Y2, 10))
                {
                    _lineEndpoint = LineEnum.End2;
                }
                else
                {
                    _lineEndpoint = LineEnum.None;
                }

                Log.Information("Line selected at {Position}", position);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error selecting line");
                ShowErrorMessage("Failed to select line");
            }
        }

        /// <summary>
        /// The handler is detached and the line is taken off both the canvas and _lines.
        /// </summary>
        private void EraseLine(Line? line)
        {
            if (line != null)
            {
                line.MouseLeftButtonDown -= Line_HandleLeftMouseDown;
                CanvasArea.Children.Remove(line);
                _lines.Remove(line);
            }
        }

        #endregion

        #region Text Event Handlers

        /// <summary>
        /// The block takes the toolbar's current colour and font, not the box's own, and is placed
        /// where the box was. Its handler goes through WeakEventManager, which
        /// DetachTextBlockHandlers matches. Empty text still yields a blank block.
        /// </summary>
        private void CommitTextBox(TextBox textBox, double left, double top)
        {
            try
            {
                var textBlock = ScopemateGeometry.CreateTextBlock(
                    textBox.Text,
                    toolbar.SelectedColor,
                    toolbar.SelectedFontSize,
                    toolbar.SelectedFontFamily);

                Canvas.SetTop(textBlock, top);
                Canvas.SetLeft(textBlock, left);
                WeakEventManager<TextBlock, MouseButtonEventArgs>.AddHandler(textBlock, "MouseLeftButtonDown", TextBlock_HandleMouseDown);

                if (CanvasArea.Children.Contains(textBox))
                {
                    CanvasArea.Children.Remove(textBox);
                }

                CanvasArea.Children.Add(textBlock);
                Log.Information("Text placed at ({Left}, {Top})", left, top);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to create text");
                ShowErrorMessage("Failed to create text");
            }
        }

        /// <summary>
        /// With the Eraser, the block is removed and stops following the pointer. With the Text
        /// tool, it is reopened for editing. With any other tool, a click toggles whether it
        /// follows the pointer.
        /// </summary>
        private void TextBlock_HandleMouseDown(object sender, MouseButtonEventArgs evt)
        {
            if (toolbar.SelectedTool == ToolEnum.Eraser)
            {
                if (CanvasArea.Children.Contains((UIElement)sender))
                {
                    CanvasArea.Children.Remove((UIElement)sender);
                }
                // A text taken off the canvas no longer follows the pointer.
                if (_attachedTextBlock == (TextBlock)sender)
                    _attachedTextBlock = null;
            }
            else if (toolbar.SelectedTool == ToolEnum.Text)
            {
                var textBlock = (TextBlock)sender;
                if (_attachedTextBlock == textBlock)
                    _attachedTextBlock = null;
                var left = Canvas.GetLeft(textBlock);
                var top = Canvas.GetTop(textBlock);
                EditTextBlock(textBlock, left, top);
            }
            else if (_attachedTextBlock != (TextBlock)sender)
            {
                _attachedTextBlock = (TextBlock)sender;
            }
            else
            {
                _attachedTextBlock = null;
            }
            evt.Handled = true;
        }

        /// <summary>
        /// The original block is kept in Tag and taken off the canvas while the box is open.
        /// CancelCurrentOperation uses Tag to put the original back, and Return replaces it with a
        /// new block.
        /// </summary>
        void EditTextBlock(TextBlock textBlock, double left, double top)
        {
            var textBox = new TextBox
            {
                Text = textBlock.Text,
                Tag = textBlock,
                Foreground = CreateCurrentCanvasLineBrush(),
                Background = CreateCanvasContrastBackgroundBrush(),
                FontFamily = toolbar?.SelectedFontFamily ?? new System.Windows.Media.FontFamily("Global User Interface"),
                FontSize = toolbar?.SelectedFontSize ?? 24
            };

            Canvas.SetTop(textBox, top);
            Canvas.SetLeft(textBox, left);
            // Puts the caret at the start without selecting any text.
            textBox.Select(0, 0);
            textBox.Focus();
            textBox.KeyDown += EditTextBox_KeyDown;

            if (CanvasArea.Children.Contains(textBlock))
            {
                CanvasArea.Children.Remove(textBlock);
            }

            CanvasArea.Children.Add(textBox);
            Keyboard.Focus(textBox);
        }

        private void EditTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            var left = Canvas.GetLeft(textBox);
            var top = Canvas.GetTop(textBox);

            if (e.Key == Key.Return)
            {
                CommitTextBox(textBox, left, top);
                Keyboard.Focus(CanvasArea);
            }
            else if (e.Key == Key.Escape)
            {
                CanvasArea.Children.Remove(textBox);
                Keyboard.Focus(CanvasArea);
            }
        }

        #endregion

        #region Mouse Move

        /// <summary>
        /// In SlopeAngle the angle preview and any picked-up angle follow the pointer, and in
        /// InCylinder _yAxisDrawing gets the move. Tool previews then run in every mode.
        /// </summary>
        private void MainCanvas_HandleMouseMove(object? sender, MouseEventArgs evt)
        {
            try
            {
                Point currentPosition = evt.GetPosition(CanvasArea);
                var mode = CurrentMode;

                if (mode != ModeEnum.InCylinder)
                {
                    if (mode == ModeEnum.SlopeAngle)
                    {
                        UpdateSlopePreview(currentPosition);
                        if (_isMovingSlopeLine && SelectedSlopeLine != null)
                            MoveSelectedSlopeLine(currentPosition);
                    }
                }
                else
                {
                    _yAxisDrawing.HandleMouseMove(evt, currentPosition, CanvasArea, toolbar);
                }

                UpdateToolPreview(currentPosition);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in MainCanvas_MouseMove");
                ShowErrorMessage("Error occurred while moving mouse");
            }
        }

        /// <summary>
        /// BringToFront ends with Add, which is what puts the preview on the canvas during a draft
        /// and keeps it on top.
        /// </summary>
        private void UpdateSlopePreview(Point currentPosition)
        {
            if (_isSlopeDrawing)
            {
                ScopemateGeometry.UpdateLine(_slopePreviewLine, _slopeStartPoint, currentPosition, toolbar.SelectedColor, LineWidth);
                BringToFront(_slopePreviewLine);
            }
        }

        /// <summary>
        /// A text block that follows the pointer takes priority, and no tool preview runs while it
        /// does.
        /// </summary>
        private void UpdateToolPreview(Point currentPosition)
        {
            try
            {
                if (_attachedTextBlock != null)
                {
                    MoveAttachedTextBlock(currentPosition);
                    return;
                }

                switch (toolbar.SelectedTool)
                {
                    case ToolEnum.Pen:
                        DrawPenMovement(currentPosition);
                        break;
                    case ToolEnum.Rectangle:
                        UpdateRectanglePreview(currentPosition);
                        break;
                    case ToolEnum.Line:
                        UpdateLinePreview(currentPosition);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating tool preview");
                ShowErrorMessage("Error occurred while moving mouse");
            }
        }

        /// <summary>
        /// The first figure is created on the first move, starting at the mouse-down point, and
        /// each move adds a straight segment to the current position. The thickness is reapplied on
        /// every move, so a width change during a stroke restyles the whole stroke.
        /// </summary>
        private void DrawPenMovement(Point currentPosition)
        {
            if (toolbar.SelectedTool == ToolEnum.Pen && _isPenDrawing)
            {
                if (_drawingPenStroke?.Data is PathGeometry geometry) {
                    var figure = geometry.Figures.FirstOrDefault();
                    figure ??= new PathFigure { StartPoint = _penLastPoint };

                    if (!geometry.Figures.Contains(figure)) {
                        geometry.Figures.Add(figure);
                    }

                    figure.Segments.Add(new LineSegment(currentPosition, isStroked: true));
                }
                _drawingPenStroke.StrokeThickness = LineWidth;
                _penLastPoint = currentPosition;
            }
        }

        /// <summary>
        /// A stroke is removed when any segment end point lies within 10 units of the click on both
        /// axes. The figure's start point and the segments between points are not tested. A point
        /// at (200,200) clicked at (205,192) matches.
        /// </summary>
        private void RemoveIntersectingPenStrokes(Point position) {
            var strokesToRemove = _penStrokes
                .Where(stroke => stroke.Data is PathGeometry geometry &&
                                 geometry.Figures.Any(figure =>
                                     figure.Segments.OfType<LineSegment>().Any(segment =>
                                         Math.Abs(segment.Point.X - position.X) < 10 &&
                                         Math.Abs(segment.Point.Y - position.Y) < 10)))
                .ToList();

            foreach (var stroke in strokesToRemove)
            {
                CanvasArea.Children.Remove(stroke);
                _penStrokes.Remove(stroke);
            }
        }

        /// <summary>
        /// A rectangle with one corner is being drafted; otherwise a rectangle picked for resizing
        /// follows the pointer.
        /// </summary>
        private void UpdateRectanglePreview(Point currentPosition)
        {
            if (_spanPair.FirstCornerInAuthoredSpace.HasValue && !_spanPair.SecondCornerInAuthoredSpace.HasValue)
            {
                UpdateRectangleDraftPreview(currentPosition);
                return;
            }

            if (_spanPair.SelectedRectangle != null)
            {
                ResizeSelectedRectangle(currentPosition);
            }
        }

        /// <summary>
        /// A line with a start but no end is being drafted; otherwise a selected line's chosen end
        /// follows the pointer.
        /// </summary>
        private void UpdateLinePreview(Point currentPosition)
        {
            if (_temporaryLineStartPoint.HasValue && !_temporaryLineEndPoint.HasValue)
            {
                UpdateLineDraftPreview(currentPosition);
                return;
            }

            if (_selectedLine != null)
            {
                UpdateLineEndpoint(currentPosition);
            }
        }

        /// <summary>
        /// Only the end named by _lineEndpoint takes the pointer position; the other end keeps its
        /// coordinates. Ends (100,100) and (400,100) with End2 and the pointer at (420,160) give a
        /// line to (420,160). Colour and width are reapplied from the toolbar.
        /// </summary>
        private void UpdateLineEndpoint(Point newPoint)
        {
            var start = _lineEndpoint == LineEnum.End1 ? newPoint : new Point(_selectedLine!.X1, _selectedLine.Y1);
            var end = _lineEndpoint == LineEnum.End2 ? newPoint : new Point(_selectedLine!.X2, _selectedLine.Y2);

            ScopemateGeometry.UpdateLine(_selectedLine!, start, end, toolbar.SelectedColor, LineWidth);
            BringToFront(_selectedLine);
        }

        private void UpdateLineDraftPreview(Point currentPosition)
        {
            try
            {
                if (!_temporaryLineStartPoint.HasValue)
                    return;

                ScopemateGeometry.UpdateLine(_previewLine, _temporaryLineStartPoint.Value, currentPosition, toolbar.SelectedColor, LineWidth);
                BringToFront(_previewLine);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating line preview");
                ShowErrorMessage("Error occurred while drawing line");
            }
        }

        /// <summary>
        /// The rectangle is taken off the canvas and added back, which also brings it to the front.
        /// The sizes come from the last layout pass. Edges on the top or left move only while the
        /// pointer stays before the opposite edge, so the rectangle never turns inside out.
        /// </summary>
        private void ResizeSelectedRectangle(Point position)
        {
            try
            {
                var rectangle = _spanPair.SelectedRectangle;
                if (rectangle == null)
                    return;

                if (CanvasArea.Children.Contains(rectangle))
                {
                    CanvasArea.Children.Remove(rectangle);
                }

                double top = Canvas.GetTop(rectangle);
                double left = Canvas.GetLeft(rectangle);
                double height = rectangle.ActualHeight;
                double width = rectangle.ActualWidth;
                double bottom = top + height;
                double right = left + width;

                if (_spanPair.ResizeEdge == RectangleEnum.Top ||
                    _spanPair.ResizeEdge == RectangleEnum.TopLeft ||
                    _spanPair.ResizeEdge == RectangleEnum.TopRight)
                {
                    // For top 100 and height 200 (bottom 300), a pointer at Y 150 gives height 200
                    // + (100 - 150) = 150 and top 150. A pointer at Y 350 is past the bottom and
                    // changes nothing.
                    if (bottom > position.Y)
                    {
                        height += top - position.Y;
                        top = position.Y;
                    }
                }

                if (_spanPair.ResizeEdge == RectangleEnum.Bottom ||
                    _spanPair.ResizeEdge == RectangleEnum.BottomLeft ||
                    _spanPair.ResizeEdge == RectangleEnum.BottomRight)
                {
                    // The bottom edge simply follows the pointer while it stays below the top. For
                    // top 100, a pointer at Y 260 gives height 160.
                    if (top < position.Y)
                    {
                        height = position.Y - top;
                    }
                }

                if (_spanPair.ResizeEdge == RectangleEnum.Left ||
                    _spanPair.ResizeEdge == RectangleEnum.TopLeft ||
                    _spanPair.ResizeEdge == RectangleEnum.BottomLeft)
                {
                    if (right > position.X)
                    {
                        width += left - position.X;
                        left = position.X;
                    }
                }

                if (_spanPair.ResizeEdge == RectangleEnum.Right ||
                    _spanPair.ResizeEdge == RectangleEnum.TopRight ||
                    _spanPair.ResizeEdge == RectangleEnum.BottomRight)
                {
                    if (left < position.X)
                    {
                        width = position.X - left;
                    }
                }

                // A log entry is written on every mouse move while resizing.
                rectangle.Width = width;
                rectangle.Height = height;
                Canvas.SetTop(rectangle, top);
                Canvas.SetLeft(rectangle, left);
                CanvasArea.Children.Add(rectangle);

                Log.Information("Rectangle resized to {Width}x{Height}", width, height);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error resizing rectangle");
                ShowErrorMessage("Error occurred while resizing rectangle");
            }
        }

        /// <summary>
        /// The one draft rectangle is restyled and re-added on each move, spanning the first corner
        /// and the pointer. First corner (300,200) and pointer (100,250) give left 100, top 200,
        /// 200x50.
        /// </summary>
        private void UpdateRectangleDraftPreview(Point position)
        {
            try
            {
                if (!_spanPair.FirstCornerInAuthoredSpace.HasValue)
                    return;

                if (CanvasArea.Children.Contains(_spanPair.RectangleInProgress))
                {
                    CanvasArea.Children.Remove(_spanPair.RectangleInProgress);
                }

                _spanPair.RectangleInProgress.Stroke = CreateCurrentCanvasLineBrush();
                _spanPair.RectangleInProgress.StrokeThickness = LineWidth;
                _spanPair.RectangleInProgress.Width = Math.Abs(position.X - _spanPair.FirstCornerInAuthoredSpace.Value.X);
                _spanPair.RectangleInProgress.Height = Math.Abs(position.Y - _spanPair.FirstCornerInAuthoredSpace.Value.Y);

                Canvas.SetTop(_spanPair.RectangleInProgress, Math.Min(position.Y, _spanPair.FirstCornerInAuthoredSpace.Value.Y));
                Canvas.SetLeft(_spanPair.RectangleInProgress, Math.Min(position.X, _spanPair.FirstCornerInAuthoredSpace.Value.X));

                CanvasArea.Children.Add(_spanPair.RectangleInProgress);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating rectangle preview");
                ShowErrorMessage("Error occurred while drawing rectangle");
            }
        }

        /// <summary>
        /// Centres the block on the pointer using its laid-out size, then brings it to the front.
        /// </summary>
        private void MoveAttachedTextBlock(Point position)
        {
            try
            {
                if (_attachedTextBlock == null)
                    return;

                Canvas.SetTop(_attachedTextBlock, position.Y - _attachedTextBlock.ActualHeight / 2);
                Canvas.SetLeft(_attachedTextBlock, position.X - _attachedTextBlock.ActualWidth / 2);
                BringToFront(_attachedTextBlock);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving text");
                ShowErrorMessage("Error occurred while moving text");
            }
        }

        #endregion
    }
}
#pragma warning restore CS8618
