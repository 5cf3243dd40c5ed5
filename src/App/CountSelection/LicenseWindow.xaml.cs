/*
 * Runs a WPF window that shows the license and trial status and lets the user request a trial,
 * fetch a full license from a server, or import one from a file. The window is its own
 * DataContext, and its bound properties raise PropertyChanged only when a value actually changes.
 * On Loaded, and again after each successful action, UpdateLicenseInfo reads LicenseState and
 * derives most of the bindable flags and the status label. Every action reports through one status
 * banner, driven by ShowPopup and HidePopup, which share a single auto-hide timer.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ScopemateShared.Models;
using Serilog;

namespace App.CountSelection
{
    public sealed partial class LicenseWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private bool _trialLicenseExists;
        /// <summary>
        /// Blocks re-entry into GetFullLicenseFromServerClick while a server request is running;
        /// its finally block clears the flag.
        /// </summary>
        private bool _isProcessing;
        private bool _isTrialSectionEnabled;
        private string _trialEndDate;
        private bool _canGetTrialLicense;
        private bool _isFullLicenseActivated = false;
        private bool _canBuyFullLicense;
        /// <summary>
        /// Only OK_Click sets this flag, through SetRestartOnClose, and callers read it through
        /// IsCloseRequested.
        /// </summary>
        private bool _restartApplicationOnClose = false;
        /// <summary>
        /// The command properties below raise no PropertyChanged, so a binding that has already
        /// read a command won't pick up a replacement.
        /// </summary>
        private ICommand _buyFullLicenseCommand;
        private ICommand _getFullLicenseFromServerCommand;
        private bool _enableRestartButton = false;
        /// <summary>
        /// Shared by ShowPopup and HidePopup. ShowPopup stops any running timer before it shows a
        /// new banner, and replaces the timer only for banners that hide themselves.
        /// </summary>
        private DispatcherTimer _autoHideTimer;
        public LicenseWindow()
        {
            InitializeComponent();
            // The window binds to itself, so XAML bindings resolve against the properties declared
            // here.
            DataContext = this;
            // The first UpdateLicenseInfo call waits until the window has loaded.
            Loaded += AgreeLicenseTerms_Window_Loaded;
            EnableRestartButton = false;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool TrialLicenseExists
        {
            get => _trialLicenseExists;
            set
            {
                // The equality check skips PropertyChanged for assignments that change nothing;
                // every notifying property here follows the same pattern.
                if (_trialLicenseExists != value)
                {
                    _trialLicenseExists = value;
                    OnPropertyChanged("TrialLicenseExists");
                }
            }
        }

        public bool IsTrialSectionEnabled
        {
            get => _isTrialSectionEnabled;
            set
            {
                if (_isTrialSectionEnabled != value)
                {
                    _isTrialSectionEnabled = value;
                    OnPropertyChanged("IsTrialSectionEnabled");
                }
            }
        }

        public string TrialEndDate
        {
            get => _trialEndDate;
            set
            {
                if (_trialEndDate != value)
                {
                    _trialEndDate = value;
                    OnPropertyChanged("TrialEndDate");
                }
            }
        }

        public bool CanGetTrialLicense
        {
            get => _canGetTrialLicense;
            set
            {
                if (_canGetTrialLicense != value)
                {
                    _canGetTrialLicense = value;
                    OnPropertyChanged("CanGetTrialLicense");
                }
            }
        }

        public bool IsFullLicenseActivated
        {
            get => _isFullLicenseActivated;
            set
            {
                if (_isFullLicenseActivated != value)
                {
                    _isFullLicenseActivated = value;
                    OnPropertyChanged("IsFullLicenseActivated");
                }
            }
        }

        public bool CanBuyFullLicense
        {
            get => _canBuyFullLicense;
            set
            {
                if (_canBuyFullLicense != value)
                {
                    _canBuyFullLicense = value;
                    OnPropertyChanged("CanBuyFullLicense");
                }
            }
        }

        public ICommand BuyFullLicenseCommand
        {
            get => _buyFullLicenseCommand;
            set => _buyFullLicenseCommand = value;
        }

        public ICommand GetFullLicenseFromServerCommand
        {
            get => _getFullLicenseFromServerCommand;
            set => _getFullLicenseFromServerCommand = value;
        }

        /// <summary>
        /// Returns true only after OK_Click has run, because OK_Click is the only caller of
        /// SetRestartOnClose.
        /// </summary>
        internal bool IsCloseRequested() => _restartApplicationOnClose;
        private void SetRestartOnClose(bool value) => _restartApplicationOnClose = value;

        public bool EnableRestartButton
        {
            get => _enableRestartButton;
            set
            {
                if (_enableRestartButton != value)
                {
                    _enableRestartButton = value;
                    OnPropertyChanged("EnableRestartButton");
                }
            }
        }

        /// <summary>
        /// Shows message in the banner with a background and text brush pair chosen by type. An
        /// autoHideSeconds of zero or less leaves the banner up until HidePopup runs, for example
        /// through the OK button. For example, ShowPopup(msg, StatusKind.Success, 5) collapses the
        /// banner after five seconds unless a newer popup stops that timer first.
        /// </summary>
        private void ShowPopup(string message, StatusKind type, int autoHideSeconds = 0)
        {
            statusText.Text = message;
            switch (type)
            {
                case StatusKind.Success:
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(223, 240, 216));
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(30, 70, 32));
                    break;
                case StatusKind.Error:
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218));
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(114, 28, 36));
                    break;
                case StatusKind.Warning:
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 243, 205));
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(102, 77, 3));
                    break;
                default:
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(207, 226, 255));
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(13, 60, 97));
                    break;
            }

            statusBorder.Visibility = Visibility.Visible;

            // The old timer is stopped first, so an earlier popup's timeout can't hide this newer
            // message.
            _autoHideTimer?.Stop();
            if (autoHideSeconds > 0)
            {
                _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(autoHideSeconds) };
                // The handler stops whichever timer the field holds when it ticks, which keeps a
                // DispatcherTimer from firing again every interval.
                _autoHideTimer.Tick += (s, e) =>
                {
                    HidePopup();
                    _autoHideTimer.Stop();
                };
                _autoHideTimer.Start();
            }
        }
        private void HidePopup()
        {
            statusBorder.Visibility = Visibility.Collapsed;
            // The timer is stopped here too, so a manual dismissal doesn't leave a pending tick
            // running.
            _autoHideTimer?.Stop();
        }

        private void PopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            HidePopup();
        }

        private void AgreeLicenseTerms_Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateLicenseInfo();
        }

        /// <summary>
        /// Reads the LicenseState queries once and derives the bindable flags, the trial end date
        /// and the coloured status label from them.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            bool isFullLicenseExisted = LicenseState.ll();
            bool isFullLicenseStillValid = LicenseState.lc();
            TrialLicenseExists = LicenseState.lm();
            bool isTrialStillValid = LicenseState.ld();
            bool trialPeriodExpired = false;

            // Both results must be true. For example, isFullLicenseExisted true with
            // isFullLicenseStillValid false gives IsFullLicenseActivated false and
            // CanBuyFullLicense true.
            IsFullLicenseActivated = isFullLicenseExisted && isFullLicenseStillValid;
            CanBuyFullLicense = !IsFullLicenseActivated;

            // LicenseState.lv() is queried only when no full license exists and a trial does;
            // otherwise trialPeriodExpired stays false.
            if (!isFullLicenseExisted && TrialLicenseExists)
            {
                try
                {
                    trialPeriodExpired = LicenseState.lv();
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error(ex, "Failed to check if trial period expired, show message to user.");
                    ShowPopup("trialPeriod.ErrorCheckingStatus", StatusKind.Error);
                    // This early return leaves IsTrialSectionEnabled, TrialEndDate,
                    // CanGetTrialLicense and the status label at their previous values.
                    return;
                }
            }

            // With bool operands, & evaluates both sides but gives the same result as &&. The
            // section is disabled once lv() reports expiry or an activated full license is
            // present.
            IsTrialSectionEnabled = !trialPeriodExpired && !(isFullLicenseExisted & isFullLicenseStillValid);

            // If ln() returns null, the fallback text is shown instead of a date. When
            // isTrialStillValid is false, the date is empty.
            TrialEndDate = isTrialStillValid ?
                LicenseState.ln()?.ToString("yyyy-MM-dd") ?? "trialPeriod.Unknown"
                : string.Empty;

            // For example, with no full license and a trial that exists but isn't still valid,
            // this gives true. Any full license, valid or not, gives false.
            CanGetTrialLicense = (!TrialLicenseExists || !isTrialStillValid) && !isFullLicenseExisted;

            // Order of precedence: a full license outranks a trial, and within a trial a true lv()
            // result outranks ld().
            if (isFullLicenseExisted)
            {
                if (isFullLicenseStillValid)
                {
                    statusLabel.Content = "licenseStatus.Valid";
                    statusLabel.Foreground = Brushes.Green;
                }
                else
                {
                    statusLabel.Content = "licenseStatus.Expired";
                    statusLabel.Foreground = Brushes.Red;
                }
            }
            else if (TrialLicenseExists)
            {
                if (trialPeriodExpired)
                {
                    statusLabel.Content = "trialStatus.Expired";
                    statusLabel.Foreground = Brushes.OrangeRed;
                }
                else if (isTrialStillValid)
                {
                    statusLabel.Content = "trialStatus.Valid";
                    statusLabel.Foreground = Brushes.DarkGoldenrod;
                }
                else
                {
                    statusLabel.Content = "trialStatus.Unknown";
                    statusLabel.Foreground = Brushes.DarkGoldenrod;
                }
            }
            else
            {
                statusLabel.Content = "licenseStatus.Missing";
                statusLabel.Foreground = Brushes.OrangeRed;
            }
        }

        private void LicenseStatusText_Click(object sender, RoutedEventArgs e)
        {
            LicenseService.bnk();
        }
        /// <summary>
        /// Shows an info banner, then yields to the dispatcher at Render priority and waits briefly
        /// so the banner paints before the request blocks anything.
        /// </summary>
        private async void GetTrialLicenseClick(object sender, RoutedEventArgs e)
        {
            ShowPopup("popup.GettingTrialLicense", StatusKind.Info);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(10);
            try
            {
                // The request runs on the thread pool. ConfigureAwait(true) resumes on the UI
                // thread, which the control updates that follow require.
                bool result = await Task.Run(async () => await LicenseService.bnj()).ConfigureAwait(true);
                if (result)
                {
                    UpdateLicenseInfo();
                    ShowPopup("popup.TrialLicenseObtained", StatusKind.Success, autoHideSeconds: 5);
                    EnableRestartButton = true;
                }
                else
                {
                    ShowPopup("popup.ErrorFromServer", StatusKind.Error);
                }
                // The window is activated on both the success and the error-result paths, but not
                // when an exception is thrown.
                this.Activate();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while obtaining or renewing the trial license.");
                ShowPopup("popup.ExceptionDuringProcess", StatusKind.Error);
            }
        }

        /// <summary>
        /// Follows the same popup and render sequence as the trial request, with _isProcessing
        /// making clicks during a request return immediately.
        /// </summary>
        private async void GetFullLicenseFromServerClick(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;
            _isProcessing = true;
            ShowPopup("popup.GettingFullLicense", StatusKind.Info);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(10);

            try
            {
                bool result = await Task.Run(async () => await ServerService.arx());
                // LicenseState is read again after the server call. Success needs a true server
                // result and a full license reported as both existing and still valid. Any other
                // outcome shows an error without refreshing the display.
                bool fullLicenseFileExists = LicenseState.ll();
                bool fullLicenseStillValid = LicenseState.lc();
                if (result)
                {
                    if (fullLicenseFileExists && fullLicenseStillValid)
                    {
                        UpdateLicenseInfo();
                        ShowPopup("popup.FullLicenseObtained", StatusKind.Success, autoHideSeconds: 5);
                        EnableRestartButton = true;
                    }
                    else
                    {
                        ShowPopup("popup.ErrorInvalidLicense", StatusKind.Error);
                    }
                }
                else
                {
                    ShowPopup("popup.ErrorFromServer", StatusKind.Error);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while obtaining or renewing the full license.");
                ShowPopup("popup.ExceptionDuringProcess", StatusKind.Error);
            }
            finally { _isProcessing = false; }
        }
        /// <summary>
        /// Raises PropertyChanged for the named property. Every notifying setter here passes its
        /// own name as a string literal.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The flag is set before Close, so IsCloseRequested already reads true when closing
        /// handlers run.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            SetRestartOnClose(true);
            this.Close();
        }

        private void OpenUploadButton_Click(object sender, RoutedEventArgs e)
        {
            PerformFileImport();
        }

        /// <summary>
        /// Lets the user pick a file, confirms it still exists, and passes its path to
        /// LicenseService.bni. A false result shows one error popup and a thrown exception shows
        /// another.
        /// </summary>
        private void PerformFileImport()
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "dialog.openFullLicense.Title",
                Filter = "dialog.openFullLicense.Filter|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };

            var result = ofd.ShowDialog();
            // ShowDialog returns bool?, and only true continues, so cancelling or closing the
            // dialog does nothing.
            if (result == true)
            {
                string filePath = ofd.FileName;
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        bool importSucceeded = LicenseService.bni(filePath);
                        if (importSucceeded)
                        {
                            UpdateLicenseInfo();
                            ShowPopup("popup.FullLicenseImported", StatusKind.Success, autoHideSeconds: 5);
                            EnableRestartButton = true;
                        }
                        else
                        {
                            ShowPopup("popup.InvalidFullLicense", StatusKind.Error);
                        }
                        this.Activate();
                        // The display is refreshed again after activation, whatever the import
                        // result was.
                        UpdateLicenseInfo();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "An error occurred while importing the full document file.");
                        ShowPopup("popup.FullLicenseImportError", StatusKind.Error);
                    }
                }
                else
                {
                    ShowPopup("popup.FullLicenseFileNotFound", StatusKind.Error);
                }
            }
        }

        /// <summary>
        /// Chooses the banner colours in ShowPopup. Info, and any value without its own case, falls
        /// to the default branch.
        /// </summary>
        private enum StatusKind
        {
            Info = 0,
            Success = 1,
            Error = 2,
            Warning = 3
        }
    }
    /// <summary>
    /// Maps true to Visible and everything else, including null or non-bool values, to Collapsed. A
    /// parameter whose text is "Negate", compared ignoring case, inverts the test first; for
    /// example, false with Negate gives Visible.
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = value is bool flag && flag;
            if (parameter != null && parameter.ToString().Equals("Negate", StringComparison.OrdinalIgnoreCase))
                b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Only Visible converts back to true. Collapsed, Hidden and non-Visibility values give
        /// false, and the Negate parameter is ignored here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v ? v == Visibility.Visible : false;
    }
}
