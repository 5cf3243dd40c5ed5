/*
 * Toolbar control for annotation drawing. It holds the selected drawing tool, color, font, size,
 * stroke thickness, ruler kind and mode, and reports changes to the host through delegates
 * registered with the Add/Remove and Set methods instead of public events. Tool buttons toggle a
 * single ToolEnum value and repaint all six buttons so that only the active one shows the chosen
 * color. The chosen RGB color is kept as a packed integer in a text file under the local
 * application data folder; it is written whenever the picker changes and read back once in the
 * constructor. Ruler toggles and mode toggles are kept mutually exclusive in pairs, and switching
 * modes asks for confirmation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Scopemate.Models;
using ScopemateShared.Models;
using App.CountSelection;

namespace Annotation;

public sealed partial class ToolOptionsPanel : UserControl
{
    /// <summary>
    /// Active drawing tool; ToolEnum.None means no tool is selected, and the button handlers set it
    /// back to None when the active tool is clicked again.
    /// </summary>
    private ToolEnum _selectedTool;
    private Color _selectedColor;
    private EventHandler<int>? _fontsizeChanged;
    private EventHandler<FontFamily>? _fontFamilyChanged;
    private EventHandler<Color>? _fontColorChanged;
    private EventHandler<double>? _strokeThicknessChanged;
    private EventHandler? _resetRequested;
    private EventHandler<ModeEnum>? _modeChanged;
    /// <summary>
    /// Foreground used for tool buttons that are not active; the constructor sets it to white.
    /// </summary>
    private SolidColorBrush? _colorBrush;
    /// <summary>
    /// Host callback invoked with true after every tool button click; it must be set through
    /// SetToolAction before any tool button is used.
    /// </summary>
    private Action<bool> _isDrawingEnabledChanged;
    private Action<ChartKind> _rulerTypeChanged;
    private Func<bool> _visibilityCheck;
    /// <summary>
    /// Holds the last ChartKind passed to UpdateRuler, boxed as object; it stays null until a ruler
    /// toggle changes.
    /// </summary>
    private object _rulerSelection;
    /// <summary>
    /// Relative path, combined with the LocalApplicationData folder by both the save and the load
    /// methods.
    /// </summary>
    private readonly string _colorFilePath = @"Scopemate\SelectedColor.txt";

    public ToolOptionsPanel()
    {
        InitializeComponent();
        // The panel is its own DataContext, so XAML bindings read properties such as
        // HasSlopeFeature and PistonStatusText directly from this instance.
        DataContext = this;
        // No visibility check can be registered yet, so IsResetVisible is false here and the
        // button starts collapsed; UpdateResetVisibility must be called after SetVisibilityCheck
        // to show it.
        ResetButton.Visibility = IsResetVisible ? Visibility.Visible : Visibility.Collapsed;
        SetBrush(new SolidColorBrush(Colors.White));
        // retrieve the last selection, if applicable.
        var lastBrushColor = GetSelectedBrushColor();
        // A null result from GetSelectedBrushColor (unreadable or invalid file) falls back to
        // black. The picker is assigned before OnColorChanged is attached below, so restoring the
        // saved color does not notify color listeners.
        ColorPicker.SelectedColor = lastBrushColor is null ? Colors.Black : Color.FromRgb(lastBrushColor.Item1, lastBrushColor.Item2, lastBrushColor.Item3);
        SetColor(lastBrushColor is null ? Colors.Black : Color.FromRgb(lastBrushColor.Item1, lastBrushColor.Item2, lastBrushColor.Item3));
        // End last selection.
        InitFonts();

        // Handlers are attached only after the initial values are set, so the setup above raises
        // none of the size, font, color or thickness notifications.
        SizeComboBox.SelectionChanged += FontSizeSelectorChanged;
        FontComboBox.SelectionChanged += FontFamilySelectorChanged;
        ColorPicker.SelectedColorChanged += OnColorChanged;
        StrokeThicknessSelector.AddSelectionChanged(StrokeThicknessSelectorChanged);
        // The dependency property defaults to InCylinder, so this assignment is a real change and
        // runs OnModeChanged; no mode listener can be registered yet, so nothing is notified.
        Mode = ModeEnum.None;
    }

    #region Private Methods

    private void InitFonts()
    {
        // Fonts are listed in name order, and DisplayMemberPath shows each family's Source name.
        this.FontComboBox.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source);
        this.FontComboBox.DisplayMemberPath = "Source";
        // If no installed family is named "Segoe UI", nothing is selected and GetSelectedFont
        // falls back to a new Segoe UI FontFamily.
        this.FontComboBox.SelectedItem = Fonts.SystemFontFamilies.FirstOrDefault(x => x.Source == "Segoe UI");
        Style itemContainerStyle = new Style(typeof(ComboBoxItem));
        // An empty Binding binds each item's FontFamily to the item itself, so every entry in the
        // list is drawn in its own typeface.
        itemContainerStyle.Setters.Add(new Setter(Control.FontFamilyProperty, new System.Windows.Data.Binding()));
        FontComboBox.ItemContainerStyle = itemContainerStyle;
    }

    private void ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        // A null picker color is treated as black. That color is then saved to disk and the
        // buttons are repainted with it.
        var color = ((Xceed.Wpf.Toolkit.ColorPicker)sender).SelectedColor;
        SetColor(color is null ? Colors.Black : color.Value);
        SetSelectedBrushColor(GetColor().R, GetColor().G, GetColor().B);

        UpdateToolButtons();
    }

    /// <summary>
    /// The active tool gets a fresh brush in the current color and every other button gets the
    /// shared inactive brush. The eraser is shown in black rather than the chosen color. When the
    /// tool is None, all six buttons use the inactive brush.
    /// </summary>
    internal void UpdateToolButtons()
    {
        EraserButton.Foreground = GetTool() == ToolEnum.Eraser ? new SolidColorBrush(Colors.Black) : GetBrush();
        TextButton.Foreground = GetTool() == ToolEnum.Text ? CreateColorBrush() : GetBrush();
        RectangleButton.Foreground = GetTool() == ToolEnum.Rectangle ? CreateColorBrush() : GetBrush();
        LineButton.Foreground = GetTool() == ToolEnum.Line ? CreateColorBrush() : GetBrush();
        ArrowButton.Foreground = GetTool() == ToolEnum.Arrow ? CreateColorBrush() : GetBrush();
        PenButton.Foreground = GetTool() == ToolEnum.Pen ? CreateColorBrush() : GetBrush();
    }

    private void SelectPenTool(object sender, RoutedEventArgs e)
    {
        // Clicking the pen while it is active deselects it (None); any other state selects the
        // pen. The other tool buttons follow the same pattern.
        SetTool(GetTool() == ToolEnum.Pen ? ToolEnum.None : ToolEnum.Pen);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    /// <summary>
    /// Packs the color into one integer and writes it as decimal text, replacing any earlier
    /// content. Failures are logged and shown in a message box, and nothing is rethrown, so a
    /// failed save leaves the in-memory color unchanged.
    /// </summary>
    private void SetSelectedBrushColor(byte r, byte g, byte b)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _colorFilePath);

        try
        {
            // Convert the RGB values into an integer representation
            int selectedColor = (r << 16) | (g << 8) | b;

            // Create directory if it doesn't exist
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Try to open (or create if it doesn't exist) the file and write the color value
            using (var writer = File.Exists(path) ? new StreamWriter(path) : File.CreateText(path))
            {
                writer.Write(selectedColor);
            }

            Log.Information("Color saved successfully to {Path}", path);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Log access permission issues
            Log.Error(ex, "Access to the file was denied.");
            ShowErrorMessage($"Unable to save the color due to insufficient permissions: {path}. Please check your access rights.");
        }
        catch (IOException ex)
        {
            // Log IO errors
            Log.Error(ex, "An error occurred while writing to the file.");
            ShowErrorMessage("An error occurred while writing to the file. The file may be in use or the disk may be full.");
        }
        catch (Exception ex)
        {
            // Log any other unexpected exceptions
            Log.Error(ex, "An unexpected error occurred while setting color.");
            ShowErrorMessage("An unexpected error occurred while saving the color.");
        }
    }

    /// <summary>
    /// Returns (255, 0, 0) when no file exists, the parsed color when it does, and null after any
    /// error. An empty first line or non-numeric text throws FormatException, and the constructor
    /// turns null into black.
    /// </summary>
    private Tuple<byte, byte, byte>? GetSelectedBrushColor()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _colorFilePath);

        try
        {
            if (File.Exists(path))
            {
                using (StreamReader r = File.OpenText(path))
                {
                    // Only the first line is read. A missing line becomes an empty string, which
                    // int.Parse rejects with FormatException. A value too large for int raises
                    // OverflowException, which the general catch handles.
                    int selectedColor = int.Parse(r.ReadLine() ?? string.Empty, CultureInfo.InvariantCulture);
                    Log.Information("Color retrieved successfully from {Path}", path);
                    return ColorParser.ToRgb(selectedColor);
                }
            }

            // Return a default color if the file does not exist
            return Tuple.Create<byte, byte, byte>(255, 0, 0);
        }
        catch (FileNotFoundException ex)
        {
            Log.Warning(ex, "The specified file was not found. Path: {Path}", path);
            ShowErrorMessage("The color file could not be found. Please ensure the file exists or reselect the color.");
            return null;
        }
        catch (FormatException ex)
        {
            Log.Error(ex, "The color file contains invalid data. Path: {Path}", path);
            ShowErrorMessage("The color file is corrupted or contains invalid data. It will be reset to a default color.");
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unexpected error occurred while retrieving color. Path: {Path}", path);
            ShowErrorMessage("An unexpected error occurred while retrieving the color. The application will use the default color.");
            return null;
        }
    }

    private static void ShowErrorMessage(string message)
    {
        MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private SolidColorBrush CreateColorBrush()
    {
        return new SolidColorBrush(GetColor());
    }

    private void FontSizeSelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sends the size parsed from the current selection, which falls back to 20 when the
        // selection cannot be parsed.
        _fontsizeChanged?.Invoke(this, GetSelectedSize());
    }

    private void FontFamilySelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        _fontFamilyChanged?.Invoke(this, GetSelectedFont());
    }

    private void OnColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        // Null picker values are ignored, so listeners only ever receive a concrete Color.
        if (e.NewValue.HasValue)
            _fontColorChanged?.Invoke(this, (Color)e.NewValue);
    }

    private void StrokeThicknessSelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        // The thickness sent to listeners comes from GetCurrentCount, while GetStrokeThickness
        // reads GetCount.
        double strokeThickness = StrokeThicknessSelector.GetCurrentCount();

        _strokeThicknessChanged?.Invoke(this, strokeThickness);
    }

    private void PhaseRuler_Checked(object sender, RoutedEventArgs e)
    {
        // Only one ruler kind can be active. Unchecking the piston toggle raises its Unchecked
        // event before PhaseRuler is applied, so PhaseRuler is the kind stored last.
        if (PistonChartToggle.IsChecked == true)
            PistonChartToggle.IsChecked = false;
        UpdateRuler(ChartKind.PhaseRuler);
    }

    private void RulerChanged_Unchecked(object sender, RoutedEventArgs e)
    {
        UpdateRuler(ChartKind.None);
    }

    private void Pressure_Checked(object sender, RoutedEventArgs e)
    {
        // Mirror of PhaseRuler_Checked: the phase ruler toggle is cleared first, so PistonChart is
        // the kind stored last.
        if (PhaseRulerToggle.IsChecked == true)
            PhaseRulerToggle.IsChecked = false;
        UpdateRuler(ChartKind.PistonChart);
    }

    /// <summary>
    /// UpdateRuler
    /// </summary>
    /// <param name="rulerType">ChartKind</param>
    private void UpdateRuler(ChartKind rulerType)
    {
        // The kind is stored before listeners are called, so a listener that reads GetRuler
        // sees the new value.
        SetRuler(rulerType);
        _rulerTypeChanged?.Invoke(rulerType);
    }

    public bool IsResetVisible
    {
        get
        {
            // Without a registered check, the reset button is treated as hidden.
            if (GetVisibilityCheck() == null)
                return false;
            else
                return GetVisibilityCheck().Invoke();
        }
    }

    public Func<bool>? GetVisibilityCheck() => _visibilityCheck;

    public void SetVisibilityCheck(Func<bool> visibilityCheck) => _visibilityCheck = visibilityCheck;

    public object GetRuler() => _rulerSelection;

    private void SetRuler(object rulerSelection) => _rulerSelection = rulerSelection;

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        _resetRequested?.Invoke(this, EventArgs.Empty);
    }

    internal void UpdateResetVisibility()
    {
        ResetButton.Visibility = IsResetVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool HasSlopeFeature
    {
        get
        {
            // Reads the SlopeAngle feature flag each time the property is read, and the status
            // text below depends on it.
            return LicenseService2.IsEnabled(FeatureFlag.SlopeAngle);
        }
    }

    public string SlopeStatusText
    {
        get
        {
            if (HasSlopeFeature)
                return "Enable phase ruler";

            return "Save-off result is required";
        }
    }

    public bool HasPistonFeature
    {
        get
        {
            return LicenseService2.IsEnabled(FeatureFlag.PistonChart);
        }
    }

    public string PistonStatusText
    {
        get
        {
            if (HasPistonFeature)
                return "Enable Pressure ruler";

            return "Calibration pressure is required";
        }
    }

    #endregion

    #region Members

    /// <summary>
    /// Two-way binding by default, so a bound source follows the toggle-driven mode changes.
    /// OnModeChanged runs only when the stored value actually changes.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
    DependencyProperty.Register(
        "Mode",
        typeof(ModeEnum),
        typeof(ToolOptionsPanel),
        new FrameworkPropertyMetadata(
            ModeEnum.InCylinder,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnModeChanged));

    /// <summary>
    /// Each Add/Remove pair combines or removes a delegate on the matching private field. Adding
    /// the same handler twice makes it run twice per change.
    /// </summary>
    public void AddSizeChanged(EventHandler<int> fontsizeChanged)
    {
        _fontsizeChanged += fontsizeChanged;
    }

    public void RemoveSizeChanged(EventHandler<int> fontsizeChanged)
    {
        _fontsizeChanged -= fontsizeChanged;
    }

    public void AddFontChanged(EventHandler<FontFamily> fontFamilyChanged)
    {
        _fontFamilyChanged += fontFamilyChanged;
    }

    public void RemoveFontChanged(EventHandler<FontFamily> fontFamilyChanged)
    {
        _fontFamilyChanged -= fontFamilyChanged;
    }

    public void AddColorChanged(EventHandler<Color> fontColorChanged)
    {
        _fontColorChanged += fontColorChanged;
    }

    public void RemoveColorChanged(EventHandler<Color> fontColorChanged)
    {
        _fontColorChanged -= fontColorChanged;
    }

    public void AddStrokeThicknessChanged(EventHandler<double> strokeThicknessChanged)
    {
        _strokeThicknessChanged += strokeThicknessChanged;
    }

    public void RemoveStrokeThicknessChanged(EventHandler<double> strokeThicknessChanged)
    {
        _strokeThicknessChanged -= strokeThicknessChanged;
    }

    public void AddResetRequested(EventHandler resetRequested)
    {
        _resetRequested += resetRequested;
    }

    public void RemoveResetRequested(EventHandler resetRequested)
    {
        _resetRequested -= resetRequested;
    }

    public void AddModeChanged(EventHandler<ModeEnum> ModeChanged)
    {
        _modeChanged += ModeChanged;
    }

    public void RemoveModeChanged(EventHandler<ModeEnum> ModeChanged)
    {
        _modeChanged -= ModeChanged;
    }

    internal ToolEnum GetTool()
    {
        return this._selectedTool;
    }

    internal void SetTool(ToolEnum tool)
    {
        this._selectedTool = tool;
    }

    internal Color GetColor()
    {
        return this._selectedColor;
    }

    internal void SetColor(Color color)
    {
        this._selectedColor = color;
    }

    public ModeEnum Mode
    {
        get
        {
            return (ModeEnum)GetValue(ModeProperty);
        }
        set
        {
            SetValue(ModeProperty, value);
        }
    }

    private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (ToolOptionsPanel)d;
        control.OnModeChanged((ModeEnum)e.OldValue, (ModeEnum)e.NewValue);
    }

    /// <summary>
    /// Only the new mode is passed to listeners; the old value is not forwarded.
    /// </summary>
    protected void OnModeChanged(ModeEnum oldValue, ModeEnum newValue)
    {
        _modeChanged?.Invoke(this, newValue);
    }

    internal SolidColorBrush GetBrush()
    {
        return this._colorBrush;
    }

    internal void SetBrush(SolidColorBrush brush)
    {
        this._colorBrush = brush;
    }

    public Action<bool> GetToolAction()
    {
        return _isDrawingEnabledChanged;
    }

    public void SetToolAction(Action<bool> isDrawingEnabledChanged)
    {
        _isDrawingEnabledChanged = isDrawingEnabledChanged;
    }

    public int GetSelectedSize()
    {
        // Expects items to be ComboBoxItem with text such as "14px". The "px" suffix is removed
        // and the rest parsed, so "14px" gives 14. Any other item type or unparseable text gives
        // 20.
        if (SizeComboBox.SelectedItem is ComboBoxItem cbi)
        {
            string fs = cbi.Content.ToString()!.Replace("px", string.Empty);
            if (int.TryParse(fs, out int fsInt))
            {
                return fsInt;
            }
        }
        return 20;
    }

    public FontFamily GetSelectedFont()
    {
        // Falls back to Segoe UI when nothing is selected or the item is not a FontFamily.
        return FontComboBox.SelectedItem as FontFamily ?? new FontFamily("Segoe UI");
    }

    public int GetStrokeThickness()
    {
        return StrokeThicknessSelector.GetCount();
    }

    private void ArrowButton_Click(object sender, RoutedEventArgs e)
    {
        this.SetTool(this.GetTool() == ToolEnum.Arrow ? ToolEnum.None : ToolEnum.Arrow);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    public Action<ChartKind>? GetPhaseAction()
    {
        return _rulerTypeChanged;
    }

    public bool HasCylinderFeature
    {
        get
        {
            return LicenseService2.IsEnabled(FeatureFlag.InCylinder);
        }
    }

    public string CylinderStatusText
    {
        get
        {
            if (HasCylinderFeature)
                return "Locate Bore Measurements graphics";

            return "ScopeMdeT file is required";
        }
    }

    internal void SetPhaseAction(Action<ChartKind> rulerTypeChanged) => _rulerTypeChanged = rulerTypeChanged;

    #endregion

    #region Color - Stroke selection

    #region Eraser

    private void EraserButton_Click(object sender, RoutedEventArgs e)
    {
        this.SetTool(this.GetTool() == ToolEnum.Eraser ? ToolEnum.None : ToolEnum.Eraser);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    #endregion

    #region RectangleTool

    private void RectangleButton_Click(object sender, RoutedEventArgs e)
    {
        this.SetTool(this.GetTool() == ToolEnum.Rectangle ? ToolEnum.None : ToolEnum.Rectangle);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    #endregion

    #region LineTool

    private void LineButton_Click(object sender, RoutedEventArgs e)
    {
        this.SetTool(this.GetTool() == ToolEnum.Line ? ToolEnum.None : ToolEnum.Line);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    #endregion

    #region TextTool

    private void TextButton_Click(object sender, RoutedEventArgs e)
    {
        this.SetTool(this.GetTool() == ToolEnum.Text ? ToolEnum.None : ToolEnum.Text);
        GetToolAction().Invoke(true);
        UpdateToolButtons();
        Log.Information("Selected Tool: {SelectedTool}", GetTool());
    }

    #endregion

    #region In cylinder

    private void InCylinder_Checked(object sender, RoutedEventArgs e)
    {
        // Switching from SlopeAngle to InCylinder needs confirmation. If the user declines, this
        // toggle is unchecked first, and then Mode is set to SlopeAngle. That order makes
        // SlopeAngle the final value even if unchecking raises an event that sets Mode to None.
        if (this.SlopeAngleToggle?.IsChecked == true)
        {
            var msgeResult = MessageBox.Show("Enable Slope ruler will disable ScopeMaesT's Upper and Lower shock travel", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (msgeResult != MessageBoxResult.Yes)
            {
                Log.Information("Operation cancelled");
                InCylinderToggle.IsChecked = false;
                this.Mode = ModeEnum.SlopeAngle;
                return;
            }
        }

        // Unchecking the slope toggle may raise its Unchecked handler, which sets Mode to None.
        // Assigning InCylinder afterwards leaves InCylinder as the final mode.
        this.SlopeAngleToggle.IsChecked = false;
        this.Mode = ModeEnum.InCylinder;
    }

    private void InCylinder_Unchecked(object sender, RoutedEventArgs e)
    {
        // Leaving the mode entirely clears it to None. This also runs when the other toggle is
        // cleared during a switch, before the new mode is assigned.
        this.Mode = ModeEnum.None;
    }

    #endregion

    #region Slope angle

    private void SlopeAngle_Checked(object sender, RoutedEventArgs e)
    {
        // Mirror of InCylinder_Checked with the roles swapped. Declining unchecks this toggle and
        // restores InCylinder, and confirming clears InCylinderToggle before SlopeAngle is
        // assigned, so SlopeAngle is the final mode.
        if (this.InCylinderToggle?.IsChecked == true)
        {
            var msgeResult = MessageBox.Show("Enable Slope ruler will disable ScopeMaesT's Upper and Lower shock travel", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (msgeResult != MessageBoxResult.Yes)
            {
                Log.Information("Operation aborted");
                SlopeAngleToggle.IsChecked = false;
                this.Mode = ModeEnum.InCylinder;
                return;
            }
        }

        this.InCylinderToggle.IsChecked = false;
        this.Mode = ModeEnum.SlopeAngle;
    }

    private void SlopeAngle_Unchecked(object sender, RoutedEventArgs e)
    {
        this.Mode = ModeEnum.None;
    }

    #endregion

    #endregion
}
