/*
 * A WPF panel that gathers chart settings (chamber count, firing order, starting chamber, four
 * angle boxes, opacity and a show-image toggle) and sends them to whichever chart is active. The
 * active chart is picked by a ChartKind stored through SetChartKind and reached through provider
 * delegates, so each push checks the kind, invokes the matching provider and skips the work when
 * the delegate or its result is null. The selection and edit handlers update the shared fields
 * _chamberCount, _firingOrder and _selectedChamber, and PushParametersToModel hands them, with the
 * intake and exhaust angles, to the chart's Configure. Typed or picked firing orders are validated
 * before they touch the selectors and editor, and only valid ones go on to FiringOrderService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScopemateShared.Models;

namespace App.CountSelection
{
    public sealed partial class ChartControlPanel : UserControl
    {
        /// <summary>
        /// Chooses which provider the push methods and value handlers use; it holds the enum's
        /// default value until SetChartKind runs, and a kind other than PistonChart or PhaseRuler
        /// makes those methods do nothing to any chart.
        /// </summary>
        private ChartKind _currentPlotType;
        /// <summary>
        /// Lets InitializeCylinderCount build the start list only once, even though ShowAllControls
        /// calls it every time the controls are shown; later rebuilds come from
        /// CylinderCountBox_SelectionChanged.
        /// </summary>
        private bool _orientationInitialized;
        /// <summary>
        /// Held as delegates, so the chart is looked up at each use; a null delegate or a null
        /// chart makes the caller skip its chart calls.
        /// </summary>
        private Func<FiringOrderControl> _pistonChartProvider;
        private Func<PhaseRuler> _phaseRulerProvider;

        // Default values
        private int _chamberCount = 4;
        /// <summary>
        /// Kept matching _chamberCount by SetDefaultFiringOrder on each count change, and replaced
        /// by the editor's array in OnFiringOrderEdited; the array itself is passed to Configure
        /// and read by the upload.
        /// </summary>
        private int[] _firingOrder = { 1, 3, 4, 2 };
        /// <summary>
        /// One-based chamber number; the start selector's index is this value minus one.
        /// </summary>
        private int _selectedChamber = 1;
        private double _pistonChartOpacity = 0.5; // Default opacity (50%)

        /// <summary>
        /// Gets or sets the opacity of the PistonChart (0.0 to 1.0)
        /// </summary>
        public double PistonChartOpacity
        {
            get => _pistonChartOpacity;
            set
            {
                // Values outside 0..1 and changes smaller than 0.0001 are ignored, so setting 1.2,
                // or 0.5 again, leaves the field alone and sends nothing to the chart.
                if (value >= 0 && value <= 1 && Math.Abs(value - _pistonChartOpacity) >= 0.0001)
                {
                    _pistonChartOpacity = value;
                    // Update the PistonChart opacity if it's currently displayed
                    UpdatePistonChartOpacity(value);
                }
            }
        }

        /// <summary>
        /// Updates the opacity of the PistonChart based on current settings
        /// </summary>
        private void UpdatePistonChartOpacity(double opacity)
        {
            // The same number drives different things: stroke opacity on the piston chart and
            // every shade on the PhaseRuler; for any other kind only the field changes.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetStrokeOpacity(opacity);
                }
            }
            else if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                phaseRuler?.SetShadeOpacityAll(opacity);
            }
        }

        public ChartControlPanel()
        {
            // Must come first, because it creates FiringOrderPicker and the other named controls
            // that the following lines and handlers use.
            InitializeComponent();
            // Set the DataContext to this instance to enable data binding.
            DataContext = this;
            // A firing order chosen in the picker is applied like a typed one.
            FiringOrderPicker.VehicleChosen += ApplyFiringOrderText;
        }

        /// <summary>
        /// An empty box falls back to 40 here but to 10 in GetIntakeValueOrMinimum, so the two getters
        /// differ only when no value is set.
        /// </summary>
        public int GetIntakeValue()
        {
            return IntakeUpDown.Value.GetValueOrDefault(40);
        }

        public int GetIntakeValueOrMinimum()
        {
            return IntakeUpDown.Value.GetValueOrDefault(10);
        }

        /// <summary>
        /// An empty box gives 10; a set value such as 75 comes back as is.
        /// </summary>
        public int GetExhaustValueOrMinimum()
        {
            return ExhaustUpDown.Value.GetValueOrDefault(10);
        }

        /// <summary>
        /// An empty box gives 60 here and 10 in GetExhaustValueOrMinimum. 60 matches the XAML
        /// DefaultValue.
        /// </summary>
        public int GetExhaustValue()
        {
            return ExhaustUpDown.Value.GetValueOrDefault(60);
        }

        internal Func<FiringOrderControl> GetPistonChartProvider()
        {
            return _pistonChartProvider;
        }

        /// <summary>
        /// Swapping the provider pushes nothing by itself; the new chart gets the panel's settings
        /// only when a push method or handler next runs.
        /// </summary>
        internal void SetPistonChartProvider(Func<FiringOrderControl> provider)
        {
            _pistonChartProvider = provider;
        }

        internal Func<PhaseRuler> GetPhaseRulerProvider()
        {
            return _phaseRulerProvider;
        }

        internal void SetPhaseRulerProvider(Func<PhaseRuler> provider)
        {
            _phaseRulerProvider = provider;
        }

        public ChartKind GetChartKind()
        {
            return _currentPlotType;
        }

        /// <summary>
        /// Only stores the kind; ShowAllControls reads it to decide on the mode selector and
        /// overlay, and nothing is sent to the new chart until a push method runs.
        /// </summary>
        internal void SetChartKind(ChartKind kind)
        {
            _currentPlotType = kind;
        }

        /// <summary>
        /// Hides all formatting controls.
        /// </summary>
        internal void HideAllControls()
        {
            // Collapsed rather than Hidden, so the controls also give up their layout space.
            CylinderCountBox.Visibility = Visibility.Collapsed;
            SequenceEditor.Visibility = Visibility.Collapsed;
            StartCylinderBox.Visibility = Visibility.Collapsed;
            ShowImageCheckBox.Visibility = Visibility.Collapsed;
            OpacitySlider.Visibility = Visibility.Collapsed;
            FiringOrderPicker.Visibility = Visibility.Collapsed;
            IntakeUpDown.Visibility = Visibility.Collapsed;
            IntakeLabel.Visibility = Visibility.Collapsed;
            ExhaustUpDown.Visibility = Visibility.Collapsed;
            ExhaustLabel.Visibility = Visibility.Collapsed;
            PhaseRulerModeBox.Visibility = Visibility.Collapsed;
            OpenPopupButton.Visibility = Visibility.Collapsed;
            CompressionUpDown.Visibility = Visibility.Collapsed;
            CompressionLabel.Visibility = Visibility.Collapsed;
            PowerUpDown.Visibility = Visibility.Collapsed;
            PowerLabel.Visibility = Visibility.Collapsed;

            // Unlike ShowAllControls, this hides the overlay whatever the chart kind, as long as
            // the piston provider yields a chart.
            FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
            if (pistonChart != null)
            {
                pistonChart.SetOverlayVisible(false);
            }
        }

        /// <summary>
        /// Shows the formatting controls.
        /// </summary>
        internal void ShowAllControls()
        {
            CylinderCountBox.Visibility = Visibility.Visible;
            SequenceEditor.Visibility = Visibility.Visible;
            StartCylinderBox.Visibility = Visibility.Visible;
            ShowImageCheckBox.Visibility = Visibility.Visible;
            OpacitySlider.Visibility = Visibility.Visible;
            FiringOrderPicker.Visibility = Visibility.Visible;
            IntakeUpDown.Visibility = Visibility.Visible;
            IntakeLabel.Visibility = Visibility.Visible;
            ExhaustUpDown.Visibility = Visibility.Visible;
            ExhaustLabel.Visibility = Visibility.Visible;
            // The mode selector is shown only for the Phase Ruler
            PhaseRulerModeBox.Visibility = GetChartKind() == ChartKind.PhaseRuler ? Visibility.Visible : Visibility.Collapsed;
            OpenPopupButton.Visibility = Visibility.Visible;
            CompressionUpDown.Visibility = Visibility.Visible;
            CompressionLabel.Visibility = Visibility.Visible;
            PowerUpDown.Visibility = Visibility.Visible;
            PowerLabel.Visibility = Visibility.Visible;

            // Only the piston chart gets its overlay back, so showing the controls while the
            // PhaseRuler is active leaves the piston overlay hidden.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetOverlayVisible(true);
                }
            }

            // Placed last so the start selector is filled on the first show; later calls return at
            // once because of _orientationInitialized.
            InitializeCylinderCount();
        }

        /// <summary>
        /// Sets up the formatting input controls.
        /// </summary>
        internal void InitializeCylinderCount()
        {
            if (!_orientationInitialized)
            {
                int currentChamberCount = _chamberCount;
                StartCylinderBox.Items.Clear();
                for (int i = 1; i <= currentChamberCount; i++)
                {
                    ComboBoxItem item = new ComboBoxItem
                    {
                        Content = i, // Directly assigning integer
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black)
                    };
                    StartCylinderBox.Items.Add(item);
                }
                // Index 3 is the fourth item. When this changes the selection, WPF raises
                // SelectionChanged, so CylinderCountBox_SelectionChanged runs for that item and
                // resets the order, editor and start list.
                CylinderCountBox.SelectedIndex = 3; // Default to 4 chambers
                // Leaves the start selector with four string items, item "1" selected, and
                // _selectedChamber set to 1.
                UpdateOrientationSelector(4);
                if (_selectedChamber > currentChamberCount)
                {
                    _selectedChamber = 1;
                }
                // Converts the one-based chamber to a zero-based index: chamber 1 selects index 0.
                StartCylinderBox.SelectedIndex = _selectedChamber - 1;
                // Set only at the end, so if an earlier step throws, the next ShowAllControls runs
                // the setup again.
                _orientationInitialized = true;
            }
        }

        internal void PushFiringOrderToEditor(int[] order)
        {
            SequenceEditor.UpdateInput(order);
        }

        internal void SelectCylinderCount(int count)
        {
            // The index is the count minus one, so a six-entry order selects index 5.
            CylinderCountBox.SelectedIndex = count - 1;
        }

        /// <summary>
        /// Updates the orientation selector.
        /// </summary>
        /// <param name="selectedCount">The selected count.</param>
        private void UpdateOrientationSelector(int selectedCount)
        {
            // Errors are logged and swallowed, so callers such as
            // CylinderCountBox_SelectionChanged still go on to PushParametersToModel.
            try
            {
                // Defensive check to ensure StartCylinderBox is not null
                if (StartCylinderBox == null)
                {
                    Serilog.Log.Warning("Scopemate: Defensive check: OrientationSelector is null, skipping operations");
                    return;
                }

                StartCylinderBox.Items.Clear();
                for (int i = 1; i <= selectedCount; i++)
                {
                    // Content is a string here and an integer in InitializeCylinderCount; both
                    // selection handlers parse Content.ToString(), so either form reads the same.
                    StartCylinderBox.Items.Add(new ComboBoxItem()
                    {
                        Content = i.ToString(),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black)
                    });
                }
                StartCylinderBox.SelectedIndex = 0; // Default selection
                // Matches the index 0 just selected, so each count change starts again from
                // chamber 1.
                _selectedChamber = 1;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Scopemate: Error in UpdateOrientationSelector");
            }
        }

        /// <summary>
        /// Handles chamber selection changed event.
        /// </summary>
        private void CylinderCountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox &&
                    comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // An item whose content is not a whole number skips every update below and
                    // logs nothing.
                    if (int.TryParse(selectedItem.Content.ToString(), out int count))
                    {
                        _chamberCount = count;
                        if (_selectedChamber > count)
                        {
                            _selectedChamber = count;
                        }
                        // Order matters: the default order is chosen first, so the editor gets a
                        // count and an order of the same length, then the start list is rebuilt,
                        // and only then is everything pushed. For a count of 6, Configure gets 6,
                        // the order 1,5,3,6,2,4 and chamber 1.
                        SetDefaultFiringOrder(count);
                        SequenceEditor.SetCylinderCount(count);
                        SequenceEditor.UpdateInput(_firingOrder);
                        UpdateOrientationSelector(count);
                        PushParametersToModel();
                        Serilog.Log.Information("Chamber count changed to {Count}", count);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in ChamberSelector_SelectionChanged");
                // A failure is logged and also shown in a modal box that blocks until the user
                // closes it.
                ShowErrorMessage("An error occurred while changing chamber count.");
            }
        }

        /// <summary>
        /// Handles orientation selection changed event.
        /// </summary>
        private void StartCylinderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox &&
                    comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    if (int.TryParse(selectedItem.Content.ToString(), out int chamber))
                    {
                        // Only the start chamber changes; the count and order stay as they were,
                        // and the push re-sends them with the new chamber.
                        _selectedChamber = chamber;
                        PushParametersToModel();
                        Serilog.Log.Information("Selected chamber changed to {Chamber}", chamber);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in OrientationSelector_SelectionChanged");
                ShowErrorMessage("An error occurred while changing orientation.");
            }
        }

        /// <summary>
        /// Pushes the current formatting to the active chart.
        /// </summary>
        internal void PushParametersToModel()
        {
            // Sends only the intake and exhaust angles before Configure; compression and power are
            // sent by PushAllValues and their own handlers. An empty box skips its setter, so the
            // chart keeps whatever angle it had.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    if (IntakeUpDown.Value.HasValue)
                        pistonChart.SetIntakeAngle(IntakeUpDown.Value.Value);
                    if (ExhaustUpDown.Value.HasValue)
                        pistonChart.SetExhaustAngle(ExhaustUpDown.Value.Value);
                    pistonChart.Configure(_chamberCount, _firingOrder, _selectedChamber);
                    Serilog.Log.Information("Updated Formatting for chamber count {chamberCount}\n Orientation on the Piston {firingOrder} Selected chamber {selectedChamber}",
                        _chamberCount, string.Join(",", _firingOrder), _selectedChamber);
                }
            }
            else if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    // On the ruler the intake box sets the power marker and the exhaust box the
                    // compression marker, the same mapping the value-changed handlers use.
                    if (IntakeUpDown.Value.HasValue)
                        phaseRuler.SetPowerMarkerAngle(IntakeUpDown.Value.Value);
                    if (ExhaustUpDown.Value.HasValue)
                        phaseRuler.SetCompressionMarkerAngle(ExhaustUpDown.Value.Value);
                    phaseRuler.Configure(_chamberCount, _firingOrder, _selectedChamber);
                    Serilog.Log.Information("Updated Formatting for chamber count {chamberCount}\n Orientation on the Piston {firingOrder} Selected chamber {selectedChamber}",
                        _chamberCount, string.Join(",", _firingOrder), _selectedChamber);
                }
            }
        }

        /// <summary>
        /// Pushes all values to the active chart and logs the current formatting settings.
        /// </summary>
        internal void PushAllValues()
        {
            // Sends all four angle boxes but never calls Configure, so the count, order and start
            // chamber on the chart are left as they are. A null or empty box skips its setter.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    if (IntakeUpDown?.Value.HasValue == true)
                        pistonChart.SetIntakeAngle(IntakeUpDown.Value.Value);
                    if (CompressionUpDown?.Value.HasValue == true)
                        pistonChart.SetCompressionAngle(CompressionUpDown.Value.Value);
                    if (PowerUpDown?.Value.HasValue == true)
                        pistonChart.SetPowerAngle(PowerUpDown.Value.Value);
                    if (ExhaustUpDown?.Value.HasValue == true)
                        pistonChart.SetExhaustAngle(ExhaustUpDown.Value.Value);
                    // The values logged are read back from the chart after the setters, so they
                    // show what the chart holds, including angles left over from skipped boxes.
                    Serilog.Log.Information("Current Formatting: OD {OD}, ID {ID}, Zone MIN {zoneIDMIN}, Zone MAX {zoneIDMAX}",
                        pistonChart.GetIntakeAngle(), pistonChart.GetCompressionAngle(), pistonChart.GetPowerAngle(), pistonChart.GetExhaustAngle());
                }
            }
            else if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    // Mapping on the ruler: intake box to power marker, compression box to intake
                    // marker, power box to exhaust marker, exhaust box to compression marker.
                    if (IntakeUpDown?.Value.HasValue == true)
                        phaseRuler.SetPowerMarkerAngle(IntakeUpDown.Value.Value);
                    if (CompressionUpDown?.Value.HasValue == true)
                        phaseRuler.SetIntakeMarkerAngle(CompressionUpDown.Value.Value);
                    if (PowerUpDown?.Value.HasValue == true)
                        phaseRuler.SetExhaustMarkerAngle(PowerUpDown.Value.Value);
                    if (ExhaustUpDown?.Value.HasValue == true)
                        phaseRuler.SetCompressionMarkerAngle(ExhaustUpDown.Value.Value);
                    Serilog.Log.Information("Current Formatting: OD {OD}, ID {ID}, Zone MIN {zoneIDMIN}, Zone MAX {zoneIDMAX}",
                        phaseRuler.GetPowerMarkerAngle(), phaseRuler.GetIntakeMarkerAngle(), phaseRuler.GetExhaustMarkerAngle(), phaseRuler.GetCompressionMarkerAngle());
                }
            }
        }

        /// <summary>
        /// Sets the default firing order for the given cylinder count.
        /// </summary>
        private void SetDefaultFiringOrder(int count)
        {
            // Counts with a case get a fixed order; every other count falls to the default branch.
            switch (count)
            {
                case 1:
                    _firingOrder = new[] { 1 };
                    return;
                case 2:
                    _firingOrder = new[] { 1, 2 };
                    return;
                case 3:
                    _firingOrder = new[] { 1, 2, 3 };
                    return;
                case 4:
                    _firingOrder = new[] { 1, 3, 4, 2 };
                    return;
                case 5:
                    _firingOrder = new[] { 1, 2, 4, 5, 3 };
                    return;
                case 6:
                    _firingOrder = new[] { 1, 5, 3, 6, 2, 4 };
                    return;
                case 8:
                    _firingOrder = new[] { 1, 8, 4, 3, 6, 5, 7, 2 };
                    return;
                case 12:
                    _firingOrder = new[] { 1, 12, 5, 8, 3, 10, 6, 7, 2, 11, 4, 9 };
                    return;
                default:
                    // Count 7 gives 1,2,3,4,5,6,7 and count 0 gives an empty array; a negative
                    // count makes Enumerable.Range throw, and the selection handler's catch shows
                    // the error box.
                    _firingOrder = Enumerable.Range(1, count).ToArray();
                    return;
            }
        }

        private static void ShowErrorMessage(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Sends the current firing order from a background thread.
        /// </summary>
        internal void StartFiringOrderUpload()
        {
            // The upload runs on the thread pool and the caller continues at once; a failed
            // upload is logged.
            _ = Task.Run(() => UploadFiringOrderAsync()).ContinueWith(t => Serilog.Log.Error(t.Exception, "Error uploading the firing order"), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void ShowImageCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each branch sets its flag and then calls UpdateVisibility; the log line is
                // written even when the provider yields no chart.
                if (_currentPlotType == ChartKind.PistonChart)
                {
                    FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                    if (pistonChart != null)
                    {
                        pistonChart.SetShowTable(true);
                        pistonChart.UpdateVisibility();
                    }
                    Serilog.Log.Information("Piston chart image show checkbox checked");
                    return;
                }

                if (_currentPlotType == ChartKind.PhaseRuler)
                {
                    PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                    if (phaseRuler != null)
                    {
                        phaseRuler.SetShowTimeline(true);
                        phaseRuler.UpdateVisibility();
                    }
                    Serilog.Log.Information("Piston Ruler image real-time show");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in ImageCheckbox_Checked");
                ShowErrorMessage("An error occurred while showing the image.");
            }
        }

        private void ShowImageCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirrors the Checked handler with false: the piston chart hides its table and the
                // ruler its timeline.
                if (_currentPlotType == ChartKind.PistonChart)
                {
                    FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                    if (pistonChart != null)
                    {
                        pistonChart.SetShowTable(false);
                        pistonChart.UpdateVisibility();
                    }
                    Serilog.Log.Information("Piston chart image show checkbox Unchecked");
                    return;
                }

                if (_currentPlotType == ChartKind.PhaseRuler)
                {
                    PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                    if (phaseRuler != null)
                    {
                        phaseRuler.SetShowTimeline(false);
                        phaseRuler.UpdateVisibility();
                    }
                    Serilog.Log.Information("Piston Ruler image real-time hide");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in ImageCheckbox_Unchecked");
                ShowErrorMessage("An error occurred while hiding the image.");
            }
        }

        /// <summary>
        /// Applies a typed firing order and, when it is valid, passes it on to the firing order service.
        /// </summary>
        internal async void ApplyFiringOrderText(string text)
        {
            // Parsing, validation and the UI updates run at once on the caller's thread; when they
            // fail, the parser has already shown its warning and the service is not called.
            if (!ParseAndApplyFiringOrder(text))
            {
                return;
            }
            try
            {
                // The catch keeps a service failure inside this async void method, where the
                // caller could not observe it; only logging follows the await, so it need not
                // return to the UI thread.
                await FiringOrderService.ApplyFiringOrderAsync(text).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error recording the applied firing order");
            }
        }

        /// <summary>
        /// This parses typed text into an order, checks it, and only then applies it. An invalid
        /// order changes nothing in the panel and shows a warning instead. Returns whether it applied.
        /// </summary>
        private bool ParseAndApplyFiringOrder(string text)
        {
            int[] order;
            if (string.IsNullOrEmpty(text))
            {
                // Empty or null text falls back to 1,3,4,2, which then passes validation and
                // selects four chambers.
                order = new[] { 1, 3, 4, 2 };
            }
            else
            {
                // Dashes, commas and spaces all split, so "1-3-4-2", "1,3,4,2" and "1 3 4 2" parse
                // alike. Tokens that are not integers are dropped: "1, 3" yields an empty token
                // that is skipped, and "1-3-x-2" becomes 1,3,2, which then fails validation.
                string[] parts = text.Split(new[] { '-', ',', ' ' }).Select(part => part.Trim()).ToArray();
                List<int> values = new List<int>();
                foreach (string part in parts)
                {
                    if (int.TryParse(part, out int value))
                    {
                        values.Add(value);
                    }
                }
                order = values.ToArray();
            }

            if (IsValidFiringOrder(order))
            {
                // The count is selected first because its SelectionChanged handler loads the
                // default order for that length into the editor; the typed order is pushed
                // afterwards and replaces it. In the reverse order the default would overwrite the
                // typed one.
                SelectCylinderCount(order.Length);
                PushFiringOrderToEditor(order);
                return true;
            }

            MessageBox.Show("Please enter a valid firing order.", "Invalid Firing Order", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Accepts only a permutation of 1..n: {2,1,3} sorts to {1,2,3} and passes, {1,1,3} fails
        /// at index 1, and {1,2,4} fails at index 2.
        /// </summary>
        private static bool IsValidFiringOrder(int[] order)
        {
            if (order == null || order.Length == 0)
            {
                return false;
            }

            // Sorting a copy leaves the caller's array in its firing sequence.
            int[] sorted = order.ToArray();
            int count = sorted.Length;
            int[] expected = Enumerable.Range(1, count).ToArray();
            Array.Sort(sorted);
            for (int i = 0; i < count; i++)
            {
                if (sorted[i] != expected[i])
                {
                    return false;
                }
            }
            return true;
        }

        private void OnFiringOrderEdited(object sender, int[] order)
        {
            try
            {
                // The editor's array is stored as given; _chamberCount is not derived from its
                // length, so Configure gets the count already held by the panel.
                _firingOrder = order;
                if (_currentPlotType == ChartKind.PistonChart)
                {
                    FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                    if (pistonChart != null)
                    {
                        // Only Configure is called here; the angle boxes are not re-sent, unlike
                        // in PushParametersToModel.
                        pistonChart.Configure(_chamberCount, _firingOrder, _selectedChamber);
                    }
                }
                else if (_currentPlotType == ChartKind.PhaseRuler)
                {
                    PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                    if (phaseRuler != null)
                    {
                        phaseRuler.Configure(_chamberCount, _firingOrder, _selectedChamber);
                    }
                }
                // The log line is written even when no chart is present.
                Serilog.Log.Information("Firing order changed to {FiringOrder}", string.Join(",", order));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error applying firing order");
                ShowErrorMessage("An error occurred while changing the firing order.");
            }
        }

        /// <summary>
        /// Handles IntegerUpDown ValueChanged events to update the chart in real-time.
        /// </summary>
        private void PowerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Check if the new value is null
            // A cleared box gives a null NewValue, which changes nothing.
            if (!(e.NewValue is int intValue))
            {
                return;
            }

            // The single-angle setter runs first, then PushParametersToModel; with no chart
            // available only the log line runs.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetPowerAngle(intValue);
                    // This runs after the single setter, so the intake and exhaust values are sent
                    // again from the boxes and Configure runs with the current order.
                    PushParametersToModel();
                }
                Serilog.Log.Information("ODUpDown value changed to {Value}", intValue);
                return;
            }

            if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    // On the ruler the power box moves the exhaust marker.
                    phaseRuler.SetExhaustMarkerAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("ODUpDown value changed to {Value}", intValue);
            }
        }

        private void IntakeUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Check if the new value is null
            // A cleared box gives a null NewValue, which changes nothing.
            if (!(e.NewValue is int intValue))
            {
                return;
            }

            // Same pattern as the power handler; on the ruler the intake box moves the power
            // marker.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetIntakeAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("IDUpDown value changed to {Value}", intValue);
                return;
            }

            if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    phaseRuler.SetPowerMarkerAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("IDUpDown value changed to {Value}", intValue);
            }
        }

        private void CompressionUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Check if the new value is null
            // A cleared box gives a null NewValue, which changes nothing.
            if (!(e.NewValue is int intValue))
            {
                return;
            }

            // Same pattern; on the ruler the compression box moves the intake marker, and
            // PushParametersToModel does not re-send compression.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetCompressionAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("ZoneIDMinUpDown value changed to {Value}", intValue);
                return;
            }

            if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    phaseRuler.SetIntakeMarkerAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("ZoneIDMinUpDown value changed to {Value}", intValue);
            }
        }

        private void ExhaustUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Check if the new value is null
            // A cleared box gives a null NewValue, which changes nothing.
            if (!(e.NewValue is int intValue))
            {
                return;
            }

            // Same pattern; on the ruler the exhaust box moves the compression marker.
            if (_currentPlotType == ChartKind.PistonChart)
            {
                FiringOrderControl pistonChart = GetPistonChartProvider()?.Invoke();
                if (pistonChart != null)
                {
                    pistonChart.SetExhaustAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("ZoneIDMaxUpDown value changed to {Value}", intValue);
                return;
            }

            if (_currentPlotType == ChartKind.PhaseRuler)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider()?.Invoke();
                if (phaseRuler != null)
                {
                    phaseRuler.SetCompressionMarkerAngle(intValue);
                    PushParametersToModel();
                }
                Serilog.Log.Information("ZoneIDMaxUpDown value changed to {Value}", intValue);
            }
        }

        private void OpenPopupButton_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the popup; nothing in this panel closes it.
            SettingsPopup.IsOpen = true;
        }

        // Phase Ruler ComboBox event handler
        private void PhaseRulerModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Checks the delegate, not the chart kind, so a mode choice reaches the ruler whenever
            // a provider is set, even while the piston chart is active.
            if (GetPhaseRulerProvider() != null)
            {
                PhaseRuler phaseRuler = GetPhaseRulerProvider().Invoke();
                // This passes the item text, such as "SparkAdvance", as the stroke name. It is null when
                // nothing is selected.
                string selected = ((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // A null ruler skips the call; a null selection is still passed on as the name.
                phaseRuler?.SelectStrokeByName(selected);
            }
        }

        private async Task UploadFiringOrderAsync()
        {
            // _firingOrder is read when the task runs on the thread pool, not when
            // StartFiringOrderUpload is called, and is sent as comma-separated text such as
            // 1,3,4,2.
            await FiringOrderService.SendFiringOrderAsync(string.Join(",", _firingOrder)).ConfigureAwait(false);
        }
    }
}
