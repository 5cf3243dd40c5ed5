/*
 * Connects the window's frame, toolbar, context menu, editor overlays, buttons and Escape key, and
 * manages the draggable guide lines, all by editing the shared canvas and fields of MainWindow.
 * Window_Loaded finishes setup once the visual tree exists, and OnClosed removes the subscriptions
 * and clears the canvas. Switching mode and choosing an editor panel both go through ClearCanvas
 * and the show and hide helpers for the two editor overlays. Escape, a right click while a tool is
 * active, and some context-menu openings go through CancelCurrentOperation, which drops unfinished
 * drafts and sets the tool back to None. Guides are created by right-clicking in the 10-unit
 * strips along the left and bottom edges, and are dragged with mouse capture through
 * _draggedGuide.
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
using Microsoft.Win32;
using Scopemate.Helpers;

namespace Scopemate
{
    internal sealed partial class MainWindow
    {
        #region Window Chrome & Layout

        /// <summary>
        /// Dragging is allowed only while the toolbar is not dimmed. DragMove needs the left button
        /// held, hence the button-state check.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Window window && !ToolbarDimmed && e.LeftButton == MouseButtonState.Pressed)
                Window.GetWindow(window)?.DragMove();
        }

        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            InitializeWindowComponents();
        }

        /// <summary>
        /// The toolbar gets callbacks instead of a reference to the window. The Calculate check is
        /// read on demand: it holds only in InCylinder mode with at least two markers, since
        /// !(count &lt; 2) means count &gt;= 2.
        /// </summary>
        private void InitializeWindowComponents()
        {
            toolbar.SetToolbarDimmedHandler(SetToolbarDimmed);
            toolbar.SetEditorPanelHandler(ShowEditorPanel);
            toolbar.SetCalculateAvailability(() =>
                CurrentMode == ModeEnum.InCylinder && _yAxisDrawing != null && !(_yAxisDrawing.GetMarkerCount() < 2));

            // Eleven opacity steps, 0 to 1 in tenths. BackgroundColorComboBox_SelectionChanged
            // uses the selected index, not the value, and index 0 is chosen at start.
            BackgroundColorComboBox.ItemsSource = new List<double> { 0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1 };
            BackgroundColorComboBox.SelectedIndex = 0;
            BackgroundColorComboBox.FontSize = 16;

            SetupWindowSize();
            // The toolbar starts dimmed, so the window cannot be dragged until the dim button is
            // pressed.
            SetToolbarDimmed(true);
            toolbar.RefreshToolButtons();

            // Getter functions are passed instead of the editors themselves, because the editors
            // are created later by ShowPistonChart and ShowPhaseRuler and may still be null here.
            editorPanel.SetPistonChartProvider(GetPistonChartEditor);
            editorPanel.SetPhaseRulerProvider(GetPhaseRulerEditor);
            editorPanel.Initialize();
        }

        /// <summary>
        /// _yAxisDrawing calls this on its state changes, so the Calculate button follows the
        /// marker count.
        /// </summary>
        private void OnYAxisDrawingChanged()
        {
            toolbar.RefreshCalculateState();
        }

        /// <summary>
        /// Maximizing is turned into a Normal window sized to the working area of the screen the
        /// window is on. The working area excludes the taskbar.
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState != WindowState.Maximized)
                return;

            var workingArea = System.Windows.Forms.Screen.FromRectangle(
                new System.Drawing.Rectangle((int)Left, (int)Top, (int)Width, (int)Height)).WorkingArea;

            WindowState = WindowState.Normal;
            Left = workingArea.Left;
            Top = workingArea.Top;
            Width = workingArea.Width;
            Height = workingArea.Height;
        }

        /// <summary>
        /// Starts the window over the primary screen's work area.
        /// </summary>
        private void SetupWindowSize()
        {
            Left = SystemParameters.WorkArea.Left;
            Top = SystemParameters.WorkArea.Top;
            Width = SystemParameters.WorkArea.Width;
            Height = SystemParameters.WorkArea.Height;
        }

        /// <summary>
        /// ClearCanvas runs after the toolbar and canvas handlers are removed. It also detaches the
        /// shapes' own mouse handlers.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            editorPanel.ClearActivePanel();

            PreviewKeyDown -= MainWindow_PreviewKeyDown;
            CanvasArea.PreviewMouseRightButtonDown -= CanvasArea_PreviewMouseRightButtonDown;
            CanvasArea.MouseMove -= MainCanvas_HandleMouseMove;
            StateChanged -= MainWindow_StateChanged;

            toolbar.FontSizeChanged -= Toolbar_FontSizeChanged;
            toolbar.FontFamilyChanged -= Toolbar_FontFamilyChanged;
            toolbar.ColorChanged -= Toolbar_ColorChanged;
            toolbar.LineWidthChanged -= Toolbar_LineWidthChanged;
            toolbar.ResetRequested -= Toolbar_ResetRequested;

            ClearCanvas();

            (uiImg as IDisposable)?.Dispose();
            uiImg = null;

            Log.Information("Main window closed");
        }

        #endregion

        #region Toolbar Events

        /// <summary>
        /// Only the y-axis drawing is reset. Other shapes stay on the canvas.
        /// </summary>
        private void Toolbar_ResetRequested(object? sender, EventArgs e)
        {
            _yAxisDrawing.Reset();
        }

        /// <summary>
        /// Only text boxes still being typed take the new size; committed text blocks keep theirs.
        /// </summary>
        private void Toolbar_FontSizeChanged(object? sender, int fontSize)
        {
            foreach (var textBox in CanvasArea.Children.OfType<TextBox>())
            {
                textBox.FontSize = fontSize;
            }
            Log.Debug("Font size changed to {FontSize}", fontSize);
        }

        private void Toolbar_FontFamilyChanged(object? sender, System.Windows.Media.FontFamily fontFamily)
        {
            foreach (var textBox in CanvasArea.Children.OfType<TextBox>())
            {
                textBox.FontFamily = fontFamily;
            }
            Log.Debug("Font family changed to {FontFamily}", fontFamily.Source);
        }

        /// <summary>
        /// All open boxes share one foreground brush. Each box's backing is computed from
        /// toolbar.SelectedColor, not from the color argument.
        /// </summary>
        private void Toolbar_ColorChanged(object? sender, Color color)
        {
            var brush = new SolidColorBrush(color);
            foreach (var textBox in CanvasArea.Children.OfType<TextBox>())
            {
                textBox.Foreground = brush;
                textBox.Background = CreateCanvasContrastBackgroundBrush();
            }
            Log.Debug("Color changed to {Color}", color);
        }

        /// <summary>
        /// The LineWidth setter clamps to 1..14, so the logged value can differ from the stored
        /// one.
        /// </summary>
        private void Toolbar_LineWidthChanged(object? sender, double lineWidth)
        {
            LineWidth = lineWidth;
            Log.Debug("Line width changed to {LineWidth}", lineWidth);
        }

        #endregion

        #region Menu Events

        /// <summary>
        /// The menu is rebuilt on every opening so its items match the current mode. Errors are
        /// only logged, and the menu still opens.
        /// </summary>
        private void CanvasContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                BuildContextMenu();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error building the canvas context menu");
            }
        }

        /// <summary>
        /// Clear Canvas is always the first item. In InCylinder or SlopeAngle a second item
        /// switches to the other of those two modes; any other mode gets only Clear Canvas.
        /// </summary>
        private void BuildContextMenu()
        {
            CanvasContextMenu.Items.Clear();

            var clearItem = new MenuItem { Header = "Clear Canvas" };
            clearItem.Click += ClearMenuItem_Click;
            CanvasContextMenu.Items.Add(clearItem);

            switch (CurrentMode)
            {
                case ModeEnum.InCylinder:
                    var slopeAngleItem = new MenuItem { Header = "Switch to Slope Angle" };
                    slopeAngleItem.Click += (s, evt) => SwitchToMode(ModeEnum.SlopeAngle);
                    CanvasContextMenu.Items.Add(slopeAngleItem);
                    return;
                case ModeEnum.SlopeAngle:
                    var inCylinderItem = new MenuItem { Header = "Switch to In Cylinder" };
                    inCylinderItem.Click += (s, evt) => SwitchToMode(ModeEnum.InCylinder);
                    CanvasContextMenu.Items.Add(inCylinderItem);
                    return;
            }
        }

        private void ClearMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClearCanvas();
        }

        /// <summary>
        /// No menu opens in the 10-unit guide strips, so a right click there only makes a guide. On
        /// a 900-high canvas, a click at Y 892 (at least 890) or X 6 is suppressed.
        /// </summary>
        private void CanvasArea_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is Canvas canvas)
            {
                var position = Mouse.GetPosition(canvas);
                bool inLeftZone = position.X <= 10;
                bool inBottomZone = position.Y >= canvas.ActualHeight - 10;
                if (inLeftZone || inBottomZone)
                {
                    e.Handled = true;
                    return;
                }
            }

            // A right click during an unfinished angle cancels it instead of opening the menu. The
            // checks below do not return, so several cancellations can apply on the same click.
            if (CurrentMode == ModeEnum.SlopeAngle && _isSlopeDrawing)
            {
                e.Handled = true;
                if (CanvasArea.Children.Contains(_slopePreviewLine))
                    CanvasArea.Children.Remove(_slopePreviewLine);
                if (CanvasArea.Children.Contains(_slopeStartMarker))
                    CanvasArea.Children.Remove(_slopeStartMarker);
                _isSlopeDrawing = false;
            }

            // A line with a start point but no end point is a draft in progress; it is dropped
            // here.
            if (_temporaryLineStartPoint.HasValue && !_temporaryLineEndPoint.HasValue)
            {
                e.Handled = true;
                if (CanvasArea.Children.Contains(_previewLine))
                    CanvasArea.Children.Remove(_previewLine);
                _temporaryLineStartPoint = null;
            }

            // While any tool is selected the menu never opens; the click cancels the tool's work
            // and deselects the tool.
            if (toolbar.SelectedTool != ToolEnum.None)
            {
                CancelCurrentOperation();
                e.Handled = true;
            }
        }

        #endregion

        #region Mode Switching

        /// <summary>
        /// The canvas is cleared and the piston chart hidden before the mode changes, so no shape
        /// drawn in one mode carries over. The setter already notifies, so listeners hear of
        /// CurrentMode twice.
        /// </summary>
        private void SwitchToMode(ModeEnum mode)
        {
            try
            {
                ClearCanvas();
                editorPanel.Collapse();
                HidePistonChart();
                CurrentMode = mode;
                NotifyPropertyChanged(nameof(CurrentMode));
                Log.Information("Switched to mode {Mode}", CurrentMode);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error switching to {Mode}", mode);
                ShowErrorMessage($"Error switching to {mode}");
            }
        }

        #endregion

        #region Editor Panels

        /// <summary>
        /// The active panel is cleared before a new one is set. Each kind shows one overlay and
        /// hides the other, and None collapses the panel and hides both.
        /// </summary>
        private void ShowEditorPanel(EditorPanelKind panel)
        {
            editorPanel.ClearActivePanel();
            editorPanel.SetActivePanel(panel);

            switch (panel)
            {
                case EditorPanelKind.PistonChart:
                    editorPanel.Expand();
                    ShowPistonChart();
                    HidePhaseRuler();
                    return;
                case EditorPanelKind.PhaseRuler:
                    editorPanel.Expand();
                    ShowPhaseRuler();
                    HidePistonChart();
                    return;
                case EditorPanelKind.None:
                    editorPanel.Collapse();
                    HidePhaseRuler();
                    HidePistonChart();
                    return;
            }
        }

        private void HidePistonChart()
        {
            if (_pistonChartEditor != null)
                _pistonChartEditor.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The chart is built only on the first call and later calls reuse it and its position. If
        /// the phase ruler exists, the chart takes the ruler's content width and left edge so the
        /// two line up; otherwise it is 1000 wide and centred. On a 1600x900 canvas that is left
        /// 300, top (900-700)/2 = 100.
        /// </summary>
        private void ShowPistonChart()
        {
            int defaultWidth = 1000;
            int chartHeight = 700;

            if (_pistonChartEditor == null)
            {
                if (_phaseRulerEditor != null)
                {
                    var placement = GetPhaseRulerPlacement(_phaseRulerEditor);
                    double width = placement.Width;
                    double left = placement.Left;
                    _pistonChartEditor = new PistonChartEditor { Width = width, Height = chartHeight };
                    Canvas.SetLeft(_pistonChartEditor, left);
                    Canvas.SetTop(_pistonChartEditor, (CanvasArea.ActualHeight - chartHeight) / 2);
                }
                else
                {
                    _pistonChartEditor = new PistonChartEditor { Width = defaultWidth, Height = chartHeight };
                    Canvas.SetLeft(_pistonChartEditor, (CanvasArea.ActualWidth - defaultWidth) / 2);
                    Canvas.SetTop(_pistonChartEditor, (CanvasArea.ActualHeight - chartHeight) / 2);
                }
            }

            // The chart may already be a child, because ClearCanvas adds it back. WPF rejects
            // adding an element to the same panel twice.
            if (!CanvasArea.Children.Contains(_pistonChartEditor))
                CanvasArea.Children.Add(_pistonChartEditor);

            _pistonChartEditor.Visibility = Visibility.Visible;
            editorPanel.RefreshLayout();
        }

        /// <summary>
        /// Mirrors ShowPistonChart. The ruler is 250 high, so on a 900-high canvas its top is
        /// (900-250)/2 = 325, and it takes the chart's content width and left edge when the chart
        /// exists.
        /// </summary>
        private void ShowPhaseRuler()
        {
            if (_phaseRulerEditor == null)
            {
                int defaultWidth = 1000;
                int rulerHeight = 250;

                if (_pistonChartEditor != null)
                {
                    var placement = GetPistonChartPlacement(_pistonChartEditor);
                    double width = placement.Width;
                    double left = placement.Left;
                    _phaseRulerEditor = new PhaseRulerEditor { Width = width, Height = rulerHeight };
                    Canvas.SetLeft(_phaseRulerEditor, left);
                    Canvas.SetTop(_phaseRulerEditor, (CanvasArea.ActualHeight - rulerHeight) / 2);
                }
                else
                {
                    _phaseRulerEditor = new PhaseRulerEditor { Width = defaultWidth, Height = rulerHeight };
                    Canvas.SetLeft(_phaseRulerEditor, (CanvasArea.ActualWidth - defaultWidth) / 2);
                    Canvas.SetTop(_phaseRulerEditor, (CanvasArea.ActualHeight - rulerHeight) / 2);
                }
            }

            if (!CanvasArea.Children.Contains(_phaseRulerEditor))
                CanvasArea.Children.Add(_phaseRulerEditor);

            _phaseRulerEditor.Visibility = Visibility.Visible;
            editorPanel.RefreshLayout();
        }

        /// <summary>
        /// Returns the editor's content width, settings, top and left. The callers here read only
        /// Width and Left.
        /// </summary>
        private static (double Width, object Settings, double Top, double Left) GetPhaseRulerPlacement(PhaseRulerEditor editor)
        {
            return (editor.GetContentWidth(), editor.GetSettings(), Canvas.GetTop(editor), Canvas.GetLeft(editor));
        }

        private static (double Width, object Settings, double Top, double Left) GetPistonChartPlacement(PistonChartEditor editor)
        {
            return (editor.GetContentWidth(), editor.GetSettings(), Canvas.GetTop(editor), Canvas.GetLeft(editor));
        }

        private void HidePhaseRuler()
        {
            if (_phaseRulerEditor != null)
                _phaseRulerEditor.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Passed to editorPanel as a provider, so the panel always gets the current instance, or
        /// null before the first ShowPistonChart.
        /// </summary>
        private PistonChartEditor? GetPistonChartEditor()
        {
            return _pistonChartEditor;
        }

        private PhaseRulerEditor? GetPhaseRulerEditor()
        {
            return _phaseRulerEditor;
        }

        #endregion

        #region Toolbar Management

        private void DimButton_Click(object sender, RoutedEventArgs e)
        {
            SetToolbarDimmed(!ToolbarDimmed);
        }

        /// <summary>
        /// Storing the flag and recolouring the button go together so the two always agree.
        /// </summary>
        private void SetToolbarDimmed(bool value)
        {
            ToolbarDimmed = value;
            UpdateDimButtonColor();
        }

        /// <summary>
        /// The button is black while dimmed and uses the toolbar's default foreground otherwise.
        /// The null check covers a call before the template has created the button.
        /// </summary>
        private void UpdateDimButtonColor()
        {
            if (DimButton != null)
            {
                DimButton.Foreground = ToolbarDimmed
                    ? new SolidColorBrush(Colors.Black)
                    : toolbar.DefaultForeground;
            }
        }

        /// <summary>
        /// The index divided by 10 gives the opacity, and alpha is that opacity times 255,
        /// truncated. Index 3 gives 76.5, stored as 76. Index 0 gives 0, which is raised to 1, so
        /// the lowest step is almost but not quite transparent. The colour is always RGB 52,73,94.
        /// </summary>
        private void BackgroundColorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedIndex >= 0)
            {
                var percentage = comboBox.SelectedIndex / 10.0;
                var alpha = (byte)(percentage * 255);

                if (alpha == 0)
                {
                    alpha = 1;
                }

                CanvasArea.Background = new SolidColorBrush(Color.FromArgb(alpha, 52, 73, 94));
                Log.Information("Background color changed - Percentage: {Percentage}, Alpha: {Alpha}",
                    percentage, alpha);
            }
        }

        #endregion

        #region Buttons

        /// <summary>
        /// Without an open photo, Done only raises CloseRequested. With one, Yes saves, No drops
        /// the edit, and Cancel returns with everything kept.
        /// </summary>
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (EditingImage)
            {
                switch (MessageBox.Show("Save current image before closing?", "Save?",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                {
                    case MessageBoxResult.Yes:
                        // A new image has no path, so the user is asked for one; if the dialog is
                        // cancelled, the path stays empty and the save is skipped below.
                        if (string.IsNullOrEmpty(LoadedPhotoPath))
                        {
                            var dialog = new SaveFileDialog
                            {
                                Filter = "PNG Image (*.png)|*.png",
                                Title = "Save Image",
                                FileName = "image"
                            };
                            if (dialog.ShowDialog() == true)
                            {
                                LoadedPhotoPath = dialog.FileName;
                            }
                        }

                        if (string.IsNullOrEmpty(LoadedPhotoPath))
                        {
                            ShowErrorMessage("The image was not saved because no file was chosen.");
                            Log.Warning("Image save skipped: no file path chosen.");
                            return;
                        }

                        // SaveEditedImage clears EditingImage only when the save succeeds. If the
                        // flag is still true the save failed, so the window stays open.
                        SaveEditedImage();
                        if (EditingImage)
                        {
                            return;
                        }
                        break;

                    case MessageBoxResult.No:
                        EditingImage = false;
                        break;

                    case MessageBoxResult.Cancel:
                        return;
                }
            }

            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A missing launcher raises InvalidProgramException, which the first catch turns into its
        /// own message. An open photo is closed without saving, and this window is hidden, not
        /// closed, so the launcher can show it again.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Launcher == null)
                    throw new InvalidProgramException("The launcher window has not been set.");

                if (EditingImage)
                    CloseImage();

                WindowHelpers.PrepareWindow(Launcher);
                Hide();
                Launcher.Show();
                Log.Information("Returned to the launcher window");
            }
            catch (InvalidProgramException ex)
            {
                Log.Error(ex, "Launcher window is missing");
                ShowErrorMessage("The start window is not available.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error returning to the launcher window");
                ShowErrorMessage("Could not return to the start window.");
            }
        }

        /// <summary>
        /// The bool returned by the callback is ignored. This window is shown again as soon as the
        /// callback returns.
        /// </summary>
        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            ShowLicenseWindow?.Invoke();
            Show();
        }

        /// <summary>
        /// -90 and +90 wrap in RotateImage, so four clicks in one direction bring the angle back to
        /// 0.
        /// </summary>
        private void RotateLeftButton_Click(object sender, RoutedEventArgs e)
        {
            RotateImage(-90);
        }

        private void RotateRightButton_Click(object sender, RoutedEventArgs e)
        {
            RotateImage(90);
        }

        /// <summary>
        /// Switching mode clears the canvas first. The path set by LoadAndDisplayImage is then
        /// dropped, so Done asks where to save instead of overwriting the source. EditingImage is
        /// forced true even if the load returned early.
        /// </summary>
        internal void OpenImageForEditing(string path)
        {
            SwitchToMode(ModeEnum.InCylinder);
            LoadAndDisplayImage(path);
            LoadedPhotoPath = null;
            EditingImage = true;
            Log.Information("Opened image for editing: {Path}", path);
        }

        #endregion

        #region Keyboard

        /// <summary>
        /// Handled here, in the preview phase, so Escape cancels no matter which element has focus.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelCurrentOperation();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each tool drops its own unfinished work. The steps end by setting the tool to None, so
        /// Escape always deselects the tool as well.
        /// </summary>
        private void CancelCurrentOperation()
        {
            if (toolbar.SelectedTool == ToolEnum.Pen && _isPenDrawing)
            {
                _isPenDrawing = false;
                if (_drawingPenStroke != null && CanvasArea.Children.Contains(_drawingPenStroke))
                    CanvasArea.Children.Remove(_drawingPenStroke);
                _drawingPenStroke = null;
            }

            // A started line draft is removed and the toolbar panels that BeginLineDraft hid come
            // back. Otherwise only the line selection and endpoint are dropped; the line itself
            // stays.
            if (toolbar.SelectedTool == ToolEnum.Line)
            {
                if (_temporaryLineStartPoint.HasValue && !_temporaryLineEndPoint.HasValue)
                {
                    if (CanvasArea.Children.Contains(_previewLine))
                        CanvasArea.Children.Remove(_previewLine);
                    _temporaryLineStartPoint = null;
                    toolbar.ToolButtonsPanel.Visibility = Visibility.Visible;
                    toolbar.OptionsPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    _selectedLine = null;
                    _lineEndpoint = LineEnum.None;
                }
            }

            // Same pattern for rectangles: a draft with one corner is removed, otherwise the
            // resize selection is dropped.
            if (toolbar.SelectedTool == ToolEnum.Rectangle)
            {
                if (_spanPair.FirstCornerInAuthoredSpace.HasValue && !_spanPair.SecondCornerInAuthoredSpace.HasValue)
                {
                    if (CanvasArea.Children.Contains(_spanPair.RectangleInProgress))
                        CanvasArea.Children.Remove(_spanPair.RectangleInProgress);
                    _spanPair.FirstCornerInAuthoredSpace = null;
                }
                else
                {
                    _spanPair.SelectedRectangle = null;
                    _spanPair.ResizeEdge = RectangleEnum.None;
                }
            }

            if (toolbar.SelectedTool == ToolEnum.Text)
            {
                // ToList copies the collection because removing children while enumerating
                // Children would throw. A box that edits an existing text puts that text back.
                foreach (var textBox in CanvasArea.Children.OfType<TextBox>().ToList())
                {
                    CanvasArea.Children.Remove(textBox);
                    if (textBox.Tag is TextBlock original)
                        CanvasArea.Children.Add(original);
                }
            }

            // An unfinished angle is cancelled here only when no tool is selected, since angles
            // are drawn only with tool None.
            if (CurrentMode == ModeEnum.SlopeAngle && toolbar.SelectedTool == ToolEnum.None && _isSlopeDrawing)
            {
                if (CanvasArea.Children.Contains(_slopePreviewLine))
                    CanvasArea.Children.Remove(_slopePreviewLine);
                if (_slopeStartMarker != null && CanvasArea.Children.Contains(_slopeStartMarker))
                    CanvasArea.Children.Remove(_slopeStartMarker);
                _isSlopeDrawing = false;
            }

            toolbar.SelectedTool = ToolEnum.None;
            toolbar.RefreshToolButtons();
        }

        #endregion

        #region Guides

        /// <summary>
        /// Focus lets canvas key events arrive. The null checks stop a second Loaded from adding
        /// duplicate zones. The zones sit at index 0, behind everything, and ignore hit testing so
        /// clicks reach the canvas.
        /// </summary>
        private void CanvasArea_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(sender as Canvas);
            Log.Information("Canvas loaded");

            if (_leftGuideZone == null)
            {
                _leftGuideZone = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                CanvasArea.Children.Insert(0, _leftGuideZone);
            }

            if (_bottomGuideZone == null)
            {
                _bottomGuideZone = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                CanvasArea.Children.Insert(0, _bottomGuideZone);
            }

            UpdateGuideZones();
        }

        /// <summary>
        /// Lays the zones out as 10-unit strips on the left edge and the bottom edge. On a 1600x900
        /// canvas the bottom strip is 1600x10 at top 890. It runs again on SizeChanged and after
        /// ClearCanvas.
        /// </summary>
        private void UpdateGuideZones()
        {
            if (_leftGuideZone != null)
            {
                _leftGuideZone.Width = 10;
                _leftGuideZone.Height = CanvasArea.ActualHeight;
                Canvas.SetLeft(_leftGuideZone, 0);
                Canvas.SetTop(_leftGuideZone, 0);
            }

            if (_bottomGuideZone != null)
            {
                _bottomGuideZone.Width = CanvasArea.ActualWidth;
                _bottomGuideZone.Height = 10;
                Canvas.SetLeft(_bottomGuideZone, 0);
                Canvas.SetTop(_bottomGuideZone, CanvasArea.ActualHeight - 10);
            }
        }

        private void CanvasArea_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is Rectangle handle && _guides.FirstOrDefault(g => g.Handle == handle) != null)
                return;
        }

        /// <summary>
        /// A right click on a guide's handle removes that guide. A right click on any other
        /// rectangle does nothing. Elsewhere, a click in the left strip makes a horizontal guide
        /// and a click in the bottom strip makes a vertical one; the left strip is tested first, so
        /// the corner gives a horizontal guide.
        /// </summary>
        private void CanvasArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var canvas = (Canvas)sender;

            if (e.OriginalSource is Rectangle clickedRectangle)
            {
                var existingGuide = _guides.FirstOrDefault(g => g.Handle == clickedRectangle);
                if (existingGuide != null)
                {
                    existingGuide.Handle.MouseLeftButtonDown -= GuideHandle_MouseLeftButtonDown;
                    canvas.Children.Remove(existingGuide.Handle);
                    canvas.Children.Remove(existingGuide.Line);
                    _guides.Remove(existingGuide);
                }
                return;
            }

            var position = e.GetPosition(canvas);
            GuideLine? guide = null;

            if (position.X <= 10)
            {
                var handle = new Rectangle
                {
                    Width = 10,
                    Height = 20,
                    Fill = Brushes.Red,
                    Cursor = Cursors.SizeNS
                };
                Canvas.SetLeft(handle, 0);
                // The 20-high handle is centred on the click, so a click at Y 300 puts the handle
                // top at 290 and the line at 290 + 10 = 300. The line spans the canvas width as it
                // is at creation.
                Canvas.SetTop(handle, position.Y - handle.Height / 2);

                double y = Canvas.GetTop(handle) + handle.Height / 2;
                var line = new Line
                {
                    X1 = 0,
                    X2 = canvas.ActualWidth,
                    Y1 = y,
                    Y2 = y,
                    Stroke = Brushes.Red,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                };

                // The line is added before the handle so the handle is drawn above it and receives
                // the clicks.
                canvas.Children.Add(line);
                canvas.Children.Add(handle);

                guide = new GuideLine
                {
                    Line = line,
                    Handle = handle,
                    Orientation = GuideOrientation.Horizontal
                };
            }
            else if (position.Y >= canvas.ActualHeight - 10)
            {
                var handle = new Rectangle
                {
                    Width = 20,
                    Height = 10,
                    Fill = Brushes.Blue,
                    Cursor = Cursors.SizeWE
                };
                // The vertical guide works the same way: a click at X 500 puts the 20-wide handle
                // at left 490 against the bottom edge, and the line at X 500.
                Canvas.SetLeft(handle, position.X - handle.Width / 2);
                Canvas.SetTop(handle, canvas.ActualHeight - handle.Height);

                double x = Canvas.GetLeft(handle) + handle.Width / 2;
                var line = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = 0,
                    Y2 = canvas.ActualHeight,
                    Stroke = Brushes.Blue,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                };

                canvas.Children.Add(line);
                canvas.Children.Add(handle);

                guide = new GuideLine
                {
                    Line = line,
                    Handle = handle,
                    Orientation = GuideOrientation.Vertical
                };
            }

            // Only a guide made in a strip gets a drag handler and is tracked. Adding one dims the
            // toolbar, which also stops window dragging.
            if (guide != null)
            {
                guide.Handle.MouseLeftButtonDown += GuideHandle_MouseLeftButtonDown;
                _guides.Add(guide);
                DimToolbarForGuides();
            }
        }

        /// <summary>
        /// SetToolbarDimmed already recolours the button; the second call repeats that.
        /// </summary>
        private void DimToolbarForGuides()
        {
            SetToolbarDimmed(true);
            UpdateDimButtonColor();
        }

        /// <summary>
        /// Records the pointer's offset from the handle's top-left corner so the handle does not
        /// jump to the pointer. Capturing the mouse keeps move and up events coming even when the
        /// pointer leaves the handle.
        /// </summary>
        private void GuideHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var handle = sender as Rectangle;
            if (handle == null)
                return;

            var guide = _guides.FirstOrDefault(g => g.Handle == handle);
            if (guide == null)
                return;

            var canvas = handle.Parent as Canvas;
            if (canvas == null)
                return;

            DimToolbarForGuides();
            guide.IsDragging = true;

            var position = e.GetPosition(canvas);
            double left = Canvas.GetLeft(guide.Handle);
            double top = Canvas.GetTop(guide.Handle);
            guide.DragOffset = new Point(position.X - left, position.Y - top);

            _draggedGuide = guide;
            guide.Handle.CaptureMouse();
        }

        /// <summary>
        /// A horizontal guide moves only up and down and a vertical one only sideways. Each handle
        /// is clamped inside the canvas. On a 900-high canvas with a 20-high handle, top stays
        /// within 0..880, and the line follows the handle's centre at top + 10.
        /// </summary>
        private void CanvasArea_GuideMouseMove(object sender, MouseEventArgs e)
        {
            if (_draggedGuide?.IsDragging != true)
                return;

            var canvas = (Canvas)sender;
            var position = e.GetPosition(canvas);

            if (_draggedGuide.Orientation == GuideOrientation.Horizontal)
            {
                double top = position.Y - _draggedGuide.DragOffset.Y;
                top = Math.Max(0, Math.Min(canvas.ActualHeight - _draggedGuide.Handle.Height, top));
                Canvas.SetTop(_draggedGuide.Handle, top);

                double y = top + _draggedGuide.Handle.Height / 2;
                _draggedGuide.Line.Y1 = _draggedGuide.Line.Y2 = y;
                return;
            }

            double left = position.X - _draggedGuide.DragOffset.X;
            left = Math.Max(0, Math.Min(canvas.ActualWidth - _draggedGuide.Handle.Width, left));
            Canvas.SetLeft(_draggedGuide.Handle, left);

            double x = left + _draggedGuide.Handle.Width / 2;
            _draggedGuide.Line.X1 = _draggedGuide.Line.X2 = x;
        }

        /// <summary>
        /// Ends the drag and releases capture. A click that was not a guide drag leaves nothing to
        /// do.
        /// </summary>
        private void CanvasArea_GuideMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggedGuide != null)
            {
                _draggedGuide.IsDragging = false;
                _draggedGuide.Handle.ReleaseMouseCapture();
                _draggedGuide = null;
            }
        }

        #endregion
    }
}
