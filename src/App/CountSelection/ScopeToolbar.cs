/*
 * Provides a WPF toolbar for choosing a drawing tool, its color, font, font size and line width, a
 * chart overlay and a measurement mode. Each choice is passed out either through private events,
 * which callers reach through the Add/Remove handler methods, or through delegates the host sets.
 * The tool color is stored as a packed RGB integer in a text file under the local application data
 * folder. It is loaded in the constructor and rewritten by the color picker handler. The host must
 * call SetOnToolChosen before any tool button is clicked, and SetResetAvailability then
 * RefreshResetVisibility to show the reset button.
 */
using Serilog;
using ScopemateShared.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace App.CountSelection {
    /// <summary>
    /// Interaction logic for ScopeToolbar.xaml
    /// </summary>
    public sealed partial class ScopeToolbar : UserControl {
        #region Fields

        /// <summary>
        /// Relative path that SaveColor and LoadColor both combine with the local application data
        /// folder, so a color saved in one session is read back in the next.
        /// </summary>
        private readonly string Filename = @"Fabrikam Labs\Scopemate\RulerColor.txt";

        /// <summary>
        /// Active drawing tool, changed only through SetTool. Each tool button toggles between its
        /// own tool and None, and UpdateToolButtons reads this value to recolor the buttons.
        /// </summary>
        private Scopemate.Models.ToolEnum tool;

        /// <summary>
        /// Foreground for the active tool's button, other than the eraser. It is also the value
        /// SaveColor writes.
        /// </summary>
        private Color toolColor;

        /// <summary>
        /// Foreground for every inactive tool button; the constructor sets it to white.
        /// </summary>
        private SolidColorBrush brush;

        /// <summary>
        /// Called with true after every tool button click, with no null check, so it must be set
        /// before the first click.
        /// </summary>
        private Action<bool> onToolChosen;

        private Action<ChartKind> onChartChanged;

        /// <summary>
        /// When null, IsResetAvailable is false and the reset button stays collapsed.
        /// </summary>
        private Func<bool> resetAvailability;

        /// <summary>
        /// The chart last selected, typed as an object.
        /// </summary>
        private object chartValue;

        #endregion Fields

        #region Constructors

        public ScopeToolbar() {
            InitializeComponent();

            DataContext = this;
            // The availability delegate cannot be set yet at this point, so the button starts
            // collapsed. RefreshResetVisibility must be called after SetResetAvailability to show
            // it.
            ResetButton.Visibility = IsResetAvailable ? Visibility.Visible : Visibility.Collapsed;

            // Set before any tool button is recolored, because UpdateToolButtons gives inactive
            // buttons this brush.
            SetBrush(new SolidColorBrush(Colors.White));

            // LoadColor returns red when no file exists and null when reading fails. The two lines
            // below turn a null result into black for both the picker and the tool color.
            var sc = LoadColor();

            // Assigned before the SelectedColorChanged lambda below is attached, so that lambda
            // does not run for this initial value.
            ColorPicker.SelectedColor = sc == null ? Colors.Black : Color.FromRgb(sc.Item1, sc.Item2, sc.Item3);
            SetColor(sc == null ? Colors.Black : Color.FromRgb(sc.Item1, sc.Item2, sc.Item3));
            // FillFonts selects Arial before the FontComboBox handler is attached on the lines
            // below, so FontChanged is not raised for that initial selection.
            FillFonts();

            SizeComboBox.SelectionChanged += SizeComboBox_SelectionChanged;
            FontComboBox.SelectionChanged += FontComboBox_SelectionChanged;

            ColorPicker.SelectedColorChanged += (sender, e) => {
                if (e.NewValue.HasValue)
                    ColorChanged?.Invoke(this, e.NewValue.Value);
            };
            LineWidthSelector.AddItemChanged(LineWidthSelector_SelectionChanged);
            // Changes Mode from the registered default InCylinder to None. The change callback
            // runs, but no ModeChanged handler can be attached yet, because the events are private
            // and the Add methods are only reachable after construction.
            Mode = ModeEnum.None;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The default is InCylinder, and two-way binding is the default, so a binding to Mode
        /// writes toolbar changes back to its source.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register(nameof(Mode), typeof(ModeEnum), typeof(ScopeToolbar),
                new FrameworkPropertyMetadata(ModeEnum.InCylinder, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ModePropertyChangedCallback));

        #endregion Properties

        #region Events

        /// <summary>
        /// These events are private; outside code subscribes and unsubscribes only through the
        /// Add/Remove methods below, and each event is raised with a null check so an empty list is
        /// skipped.
        /// </summary>
        private event EventHandler<int> FontSizeChanged;

        private event EventHandler<FontFamily> FontChanged;

        private event EventHandler<Color> ColorChanged;

        private event EventHandler<double> ThicknessChanged;

        private event EventHandler ResetRequested;

        private event EventHandler<ModeEnum> ModeChanged;

        public void AddFontSizeChangedHandler(EventHandler<int> handler) => FontSizeChanged += handler;

        public void RemoveFontSizeChangedHandler(EventHandler<int> handler) => FontSizeChanged -= handler;

        public void AddFontChangedHandler(EventHandler<FontFamily> handler) => FontChanged += handler;

        public void RemoveFontChangedHandler(EventHandler<FontFamily> handler) => FontChanged -= handler;

        public void AddColorChangedHandler(EventHandler<Color> handler) => ColorChanged += handler;

        public void RemoveColorChangedHandler(EventHandler<Color> handler) => ColorChanged -= handler;

        public void AddThicknessChangedHandler(EventHandler<double> handler) => ThicknessChanged += handler;

        public void RemoveThicknessChangedHandler(EventHandler<double> handler) => ThicknessChanged -= handler;

        public void AddResetRequestedHandler(EventHandler handler) => ResetRequested += handler;

        public void RemoveResetRequestedHandler(EventHandler handler) => ResetRequested -= handler;

        public void AddModeChangedHandler(EventHandler<ModeEnum> handler) => ModeChanged += handler;

        public void RemoveModeChangedHandler(EventHandler<ModeEnum> handler) => ModeChanged -= handler;

        #endregion Events

        #region Properties

        internal Scopemate.Models.ToolEnum GetTool() => tool;

        internal void SetTool(Scopemate.Models.ToolEnum value) {
            tool = value;
        }

        internal Color GetColor() => toolColor;

        internal void SetColor(Color value) {
            toolColor = value;
        }

        public ModeEnum Mode {
            get => (ModeEnum)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        #endregion Properties

        #region Indexers

        /// <summary>
        /// The static callback forwards to the instance. The `as` cast yields null for any other
        /// object type, and then nothing is raised.
        /// </summary>
        private static void ModePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as ScopeToolbar)?.OnModeChanged((ModeEnum)e.OldValue, (ModeEnum)e.NewValue);
        }

        /// <summary>
        /// Raises the mode changed event with the new mode.
        /// </summary>
        /// <param name="oldValue">The mode value being migrated out of.</param>
        /// <param name="newValue">The mode value being migrated into.</param>
        protected void OnModeChanged(ModeEnum oldValue, ModeEnum newValue) {
            ModeChanged?.Invoke(this, newValue);
        }

        internal SolidColorBrush GetBrush() => brush;

        internal void SetBrush(SolidColorBrush value) {
            brush = value;
        }

        public Action<bool> GetOnToolChosen() => onToolChosen;

        #endregion Indexers

        #region Methods
        public void SetOnToolChosen(Action<bool> action) {
            onToolChosen = action;
        }

        public int GetSelectedSize() {
            // If no ComboBoxItem is selected, or its text is not a number once "pt" is removed,
            // the size is 20. For example, "14pt" becomes "14" and returns 14.
            if (!(SizeComboBox.SelectedItem is ComboBoxItem item))
                return 20;
            return int.TryParse(item.Content.ToString().Replace("pt", string.Empty), out int count) ? count : 20;
        }

        /// <summary>
        /// Falls back to a new Arial family when the selection is empty or is not a FontFamily.
        /// </summary>
        public FontFamily GetSelectedFont() => FontComboBox.SelectedItem as FontFamily ?? new FontFamily("Arial");

        public int GetLineWidth() => LineWidthSelector.ParseSelectedCount();

        /// <summary>
        /// Gets the delegate called when a chart is selected.
        /// </summary>
        public Action<ChartKind> GetOnChartChanged() => onChartChanged;

        /// <summary>
        /// Sets the delegate called when a chart is selected.
        /// </summary>
        internal void SetOnChartChanged(Action<ChartKind> action) {
            onChartChanged = action;
        }

        /// <summary>
        /// Fills the font list with the system fonts.
        /// </summary>
        private void FillFonts() {
            // Items are sorted by family name and shown by their Source text.
            FontComboBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            FontComboBox.DisplayMemberPath = "Source";
            // If no system family is named exactly "Arial", the selection stays null and
            // GetSelectedFont supplies its Arial fallback.
            FontComboBox.SelectedItem = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial");
            // An empty Binding binds each item's FontFamily to its own data item, so every entry
            // is drawn in the font it names.
            var st = new Style(typeof(ComboBoxItem));
            st.Setters.Add(new Setter(ComboBoxItem.FontFamilyProperty,
                    new Binding()));
            FontComboBox.ItemContainerStyle = st;
        }

        private void ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e) {
            // A null selection is stored as black. The color is then saved to the file, and the
            // active button is recolored with it.
            SetColor(((Xceed.Wpf.Toolkit.ColorPicker)sender).SelectedColor ?? Colors.Black);
            SaveColor(GetColor().R, GetColor().G, GetColor().B);
            UpdateToolButtons();
        }

        private void EraserButton_Click(object sender, RoutedEventArgs e) {
            // Clicking the active tool's button again returns to no tool (None). Any other click
            // switches to that tool.
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Eraser ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Eraser);
            // The host callback runs before the buttons are recolored, and it is called without a
            // null check.
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        internal void UpdateToolButtons() {
            // The active eraser shows black rather than the tool color. For example, with a red
            // tool color and Pen active, the Pen button turns red and the other five buttons take
            // the inactive brush.
            EraserButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Eraser ? new SolidColorBrush(Colors.Black) : GetBrush();
            TextButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Text ? BrushColor() : GetBrush();
            RectangleButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Rectangle ? BrushColor() : GetBrush();
            LineButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Line ? BrushColor() : GetBrush();
            ArrowButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Arrow ? BrushColor() : GetBrush();
            PenButton.Foreground = GetTool() == Scopemate.Models.ToolEnum.Pen ? BrushColor() : GetBrush();
        }

        private void TextButton_Click(object sender, RoutedEventArgs e) {
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Text ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Text);
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        private void LineButton_Click(object sender, RoutedEventArgs e) {
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Line ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Line);
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        private void PenButton_Click(object sender, RoutedEventArgs e) {
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Pen ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Pen);
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        private void RectangleButton_Click(object sender, RoutedEventArgs e) {
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Rectangle ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Rectangle);
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        private void ArrowButton_Click(object sender, RoutedEventArgs e) {
            SetTool(GetTool() == Scopemate.Models.ToolEnum.Arrow ? Scopemate.Models.ToolEnum.None : Scopemate.Models.ToolEnum.Arrow);
            GetOnToolChosen()(true);
            UpdateToolButtons();
            Log.Information("Tool selected {ToolEnum}", GetTool());
        }

        /// <summary>
        /// Save the rgb color to file.
        /// </summary>
        /// <param name="r">The red component.</param>
        /// <param name="g">The green component.</param>
        /// <param name="b">The blue component.</param>
        private void SaveColor(byte r, byte g, byte b) {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Filename);
            try {
                // Packs the components into one integer, red in bits 16–23, green in bits 8–15 and
                // blue in bits 0–7. For example, r=255, g=128, b=0 gives 16711680 + 32768 + 0 =
                // 16744448, which is written as decimal text.
                var col = (r << 16) |
                          (g << 8) |
                          (b << 0);

                // The folder under local application data is created on first save so that opening
                // the file cannot fail for a missing directory.
                var directory = Path.GetDirectoryName(filePath);
                if (directory != null && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Both branches write from the start of the file, so it always holds just the
                // latest packed number.
                using (var outputFile = File.Exists(filePath) ? new StreamWriter(filePath) : File.CreateText(filePath)) {
                    outputFile.Write(col);
                }

                Log.Information("RulerColor was saved to file {FilePath}", filePath);
            } catch (UnauthorizedAccessException ex) {
                // Errors are logged and shown to the user but not rethrown. The new color stays in
                // effect in memory even when saving fails.
                Log.Error(ex, "Unauthorized access error");
                ShowError("You do not have permission to access " + filePath);
            } catch (IOException ex) {
                Log.Error(ex, "Could not open color file");
                ShowError("File is already open in a program, close it and try again");
            } catch (Exception ex) {
                Log.Error(ex, "Unhandled exception");
                ShowError("File could not be saved due to unhandled errors, please send debug log to Support");
            }
        }

        private Tuple<byte, byte, byte> LoadColor() {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Filename);
            try {
                if (File.Exists(filePath)) {
                    using (var reader = File.OpenText(filePath)) {
                        // An empty file makes ReadLine return null, which is parsed as "0". Only
                        // the first line is read, in invariant culture, and the number is handed
                        // to ColorParser.ToRgb.
                        int colorCode = int.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
                        Log.Information("Read RulerColor from file {FilePath}", filePath);
                        return ColorParser.ToRgb(colorCode);
                    }
                }
                // With no file yet, the default tool color is red.
                return Tuple.Create<byte, byte, byte>(255, 0, 0);
            } catch (FileNotFoundException ex) {
                // The file can still vanish between the Exists check and OpenText, which lands
                // here.
                Log.Warning(ex, "{FilePath} not found, so creating the first instance", filePath);
                ShowError("File not found, changes will not persist beside your app" +
                    " doesn't have access to save a new one");
                return null;
            } catch (FormatException ex) {
                Log.Error(ex, "RulerColor.txt in {FilePath} is not in the correct format", filePath);
                ShowError("RulerColor.txt does not seem to be in the correct format, " +
                     "messages should show in the events log. Send debug log to Support");
                return null;
            } catch (Exception ex) {
                // Any other failure also returns null, including a number too large for int, which
                // int.Parse rejects with an OverflowException.
                Log.Error(ex, "Rulers could not be loaded from {FilePath}", filePath);
                ShowError("RulerColor.txt is causing a problem, file not loading, try deleting it");
                return null;
            }
        }

        private static void ShowError(string message) {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private SolidColorBrush BrushColor() {
            return new SolidColorBrush(GetColor());
        }

        private void SizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Sends the size as parsed by GetSelectedSize, so an unparsable entry reaches handlers
            // as 20.
            FontSizeChanged?.Invoke(this, GetSelectedSize());
        }

        private void FontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Sends the resolved family, with the same Arial fallback as GetSelectedFont.
            FontChanged?.Invoke(this, GetSelectedFont());
        }

        private void LineWidthSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The thickness sent to handlers equals the selected width. For example, "6x" gives
            // 6.0.
            ThicknessChanged?.Invoke(this, LineWidthSelector.GetCount());
        }

        private void PistonChartToggle_Checked(object sender, RoutedEventArgs e) {
            // Unchecking the other toggle raises its Unchecked handler at once. The chart callback
            // therefore sees None first and then PistonChart, and at most one chart toggle stays
            // checked.
            if (PhaseRulerToggle.IsChecked.GetValueOrDefault())
                PhaseRulerToggle.IsChecked = false;
            SelectChart(ChartKind.PistonChart);
        }

        private void PistonChartToggle_Unchecked(object sender, RoutedEventArgs e) {
            SelectChart(ChartKind.None);
        }

        private void PhaseRulerToggle_Checked(object sender, RoutedEventArgs e) {
            // Same mutual exclusion as the piston chart toggle. When switching from the piston
            // chart, the callback sees None and then PhaseRuler.
            if (PistonChartToggle.IsChecked.GetValueOrDefault())
                PistonChartToggle.IsChecked = false;
            SelectChart(ChartKind.PhaseRuler);
        }

        private void PhaseRulerToggle_Unchecked(object sender, RoutedEventArgs e) {
            SelectChart(ChartKind.None);
        }

        private void SelectChart(ChartKind kind) {
            // Stored before the host is told, so GetChartValue already returns the new kind inside
            // the callback. The callback is optional here, unlike the tool callback.
            SetChartValue(kind);
            GetOnChartChanged()?.Invoke(kind);
        }

        /// <summary>
        /// The delegate is evaluated on each read, so visibility only changes when
        /// RefreshResetVisibility is called again.
        /// </summary>
        public bool IsResetAvailable => GetResetAvailability() != null && GetResetAvailability()();

        /// <summary>
        /// Gets the delegate that decides whether the reset button is shown.
        /// </summary>
        public Func<bool> GetResetAvailability() => resetAvailability;

        /// <summary>
        /// Sets the delegate that decides whether the reset button is shown.
        /// </summary>
        public void SetResetAvailability(Func<bool> availability) {
            resetAvailability = availability;
        }

        /// <summary>
        /// Provides the chart last selected to the caller.
        /// </summary>
        /// <returns>The chart last selected, typed as an object.</returns>
        public object GetChartValue() => chartValue;

        private void SetChartValue(object v) {
            chartValue = v;
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e) {
            // Only raises the event; reset availability is not re-checked here.
            ResetRequested?.Invoke(this, EventArgs.Empty);
        }

        internal void RefreshResetVisibility() {
            // Must run again after SetResetAvailability, or whenever the delegate's answer may
            // have changed, because nothing else updates the button.
            ResetButton.Visibility = IsResetAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each flag is queried from the license service on every read, and the labels below switch
        /// their text on that result.
        /// </summary>
        public bool IsFeatureThreeEnabled => LicenseService2.IsEnabled(FeatureFlag.UsingCustomizationIn);

        public string FeatureThreeLabel => !IsFeatureThreeEnabled ? "Turbo In-Cylinder not available" : "Turbo mode";

        public bool IsFeatureFourEnabled => LicenseService2.IsEnabled(FeatureFlag.UsingCustomizationCC);

        public string FeatureFourLabel => !IsFeatureFourEnabled ? "Cam card sprint measurement not available" : "Cam Card Sprint processing";

        public bool IsFeatureOneEnabled => LicenseService2.IsEnabled(FeatureFlag.EnableCamCardOptimizer);

        public string FeatureOneLabel => !IsFeatureOneEnabled ? "SRV7 Cam Card optimizer not available" : "SRV7 Cam Card optimizer";

        private void SlopeAngleToggle_Checked(object sender, RoutedEventArgs e) {
            // Runs only when in-cylinder is active and the user answers anything but Yes.
            // Unchecking slope/angle then raises its Unchecked handler, which sets None, and the
            // line after restores InCylinder.
            if (InCylinderToggle != null && InCylinderToggle.IsChecked.GetValueOrDefault()
                && MessageBox.Show("Reset slope/angle mode?\nThis is a request to leave deck height mode.",
                             "Expert mode", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
                Log.Information("Continue with user selected in-cylinder mode");
                SlopeAngleToggle.IsChecked = false;
                Mode = ModeEnum.InCylinder;
                return;
            }
            // When in-cylinder was checked and the user confirmed, unchecking it sets Mode to None
            // first, so ModeChanged handlers see None and then SlopeAngle.
            InCylinderToggle.IsChecked = false;
            Mode = ModeEnum.SlopeAngle;
        }

        private void SlopeAngleToggle_Unchecked(object sender, RoutedEventArgs e) {
            Mode = ModeEnum.None;
        }

        private void InCylinderToggle_Checked(object sender, RoutedEventArgs e) {
            // Mirrors the slope/angle handler. Declining keeps SlopeAngle, after a brief None from
            // unchecking this toggle, and confirming gives None and then InCylinder.
            if (SlopeAngleToggle != null && SlopeAngleToggle.IsChecked.GetValueOrDefault()
                && MessageBox.Show("Reset slope/angle mode?\nThis is a request to leave deck height mode.",
                             "Expert mode", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
                Log.Information("Continue with user selected slope & angle mode");
                InCylinderToggle.IsChecked = false;
                Mode = ModeEnum.SlopeAngle;
                return;
            }
            SlopeAngleToggle.IsChecked = false;
            Mode = ModeEnum.InCylinder;
        }

        private void InCylinderToggle_Unchecked(object sender, RoutedEventArgs e) {
            // Also runs when the other mode toggle's Checked handler unchecks this one, which
            // produces the brief None before the new mode.
            Mode = ModeEnum.None;
        }
        #endregion Methods

    }
}
