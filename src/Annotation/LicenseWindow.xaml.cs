/*
 * A license dialog whose view binds to the window's own properties. Those properties are rebuilt
 * from LicenseState each time the window loads and after each successful activation, trial request
 * or file import. Each action shows a coloured status banner through ShowStatus, runs its license
 * call, and on success refreshes state and enables the restart button. Server and trial calls run
 * on a pool thread and resume on the UI thread before touching controls. OnRestartClick records a
 * pending restart and closes the window, and the flag can then be read through GetRestartPending.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.CountSelection;
using ScopemateShared.Models;

namespace Annotation
{
    public sealed partial class LicenseWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects the banner colours in ShowStatus. Any value outside the four cases is drawn like
        /// Info.
        /// </summary>
        private enum StatusTone
        {
            Info = 0,
            Success = 1,
            Error = 2,
            Warning = 3
        }

        private bool trialLicenseExists;
        private bool isRequestingTrial;
        private bool isTrialSectionEnabled;
        private string trialEndDate;
        private bool canGetTrialLicense;
        private bool isFullLicenseActivated;
        private bool canBuyFullLicense;
        private ICommand buyFullLicenseCommand;
        private ICommand getFullLicenseFromServerCommand;
        /// <summary>
        /// Set only by OnRestartClick and exposed read-only through GetRestartPending.
        /// </summary>
        private bool restartPending;
        private bool enableRestartButton;
        /// <summary>
        /// Holds the timer of the most recent timed banner, so a newer message or a dismissal can
        /// stop it.
        /// </summary>
        private DispatcherTimer statusTimer;
        public LicenseWindow()
        {
            InitializeComponent();
            // Bindings in the view resolve against this window's own properties.
            this.DataContext = this;
            // State is first read on Loaded, after InitializeComponent has created StatusLabel,
            // which RefreshLicenseState writes to.
            this.Loaded += (s, e) => RefreshLicenseState();
            EnableRestartButton = false;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        public bool TrialLicenseExists
        {
            get => trialLicenseExists;
            // Each notifying setter raises PropertyChanged only when the value differs, so a
            // refresh that finds the same state causes no binding updates.
            set { if (trialLicenseExists != value) { trialLicenseExists = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508688))); } }
        }
        public bool IsTrialSectionEnabled
        {
            get => isTrialSectionEnabled;
            set { if (isTrialSectionEnabled != value) { isTrialSectionEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508681))); } }
        }
        public string TrialEndDate
        {
            get => trialEndDate;
            set { if (trialEndDate != value) { trialEndDate = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508717))); } }
        }
        public bool CanGetTrialLicense
        {
            get => canGetTrialLicense;
            set { if (canGetTrialLicense != value) { canGetTrialLicense = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508760))); } }
        }
        public bool IsFullLicenseActivated
        {
            get => isFullLicenseActivated;
            set { if (isFullLicenseActivated != value) { isFullLicenseActivated = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508785))); } }
        }
        public bool CanBuyFullLicense
        {
            get => canBuyFullLicense;
            set { if (canBuyFullLicense != value) { canBuyFullLicense = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508822))); } }
        }
        /// <summary>
        /// These two command properties raise no change notification, so assigning them after a
        /// binding has read them does not update the view.
        /// </summary>
        public ICommand BuyFullLicenseCommand { get => buyFullLicenseCommand; set => buyFullLicenseCommand = value; }
        public ICommand GetFullLicenseFromServerCommand { get => getFullLicenseFromServerCommand; set => getFullLicenseFromServerCommand = value; }
        internal bool GetRestartPending() => restartPending;
        private void SetRestartPending(bool value) => restartPending = value;
        public bool EnableRestartButton
        {
            get => enableRestartButton;
            set { if (enableRestartButton != value) { enableRestartButton = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ti(1956508814))); } }
        }



        /// <summary>
        /// If seconds is zero or less, the banner stays until it is dismissed or replaced. A
        /// positive value such as 5 hides it after five seconds.
        /// </summary>
        private void ShowStatus(string message, StatusTone tone, int seconds)
        {
            StatusText.Text = message;


            switch (tone)
            {
                case StatusTone.Success:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(223, 240, 216));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(30, 70, 32));
                    break;
                case StatusTone.Error:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(114, 28, 36));
                    break;
                case StatusTone.Warning:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 243, 205));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(102, 77, 3));
                    break;
                case StatusTone.Info:
                default:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(207, 226, 255));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(13, 60, 97));
                    break;
            }

            StatusBorder.Visibility = Visibility.Visible;


            // The previous timer is stopped first, so an older timed message cannot hide this
            // newer one when it ticks.
            statusTimer?.Stop();
            if (seconds > 0)
            {
                statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                statusTimer.Tick += (s, e) =>
                {
                    HideStatus();
                    statusTimer.Stop();
                };
                statusTimer.Start();
            }
        }

        private void HideStatus()
        {
            StatusBorder.Visibility = Visibility.Collapsed;
            statusTimer?.Stop();
        }
        private void RefreshLicenseState()
        {

            // Four flags are read once at the start, and every later branch in this method works
            // from these snapshots.
            bool hasLicense = LicenseState.ll();
            bool isLicenseValid = LicenseState.lc();
            TrialLicenseExists = LicenseState.lm();
            bool exists = LicenseState.ld();
            bool wasTrialJustExpired = false;
            // Example: hasLicense true and isLicenseValid false give IsFullLicenseActivated false
            // and CanBuyFullLicense true, and the label takes the red branch below.
            IsFullLicenseActivated = hasLicense && isLicenseValid;
            CanBuyFullLicense = !IsFullLicenseActivated;


            if (!hasLicense && TrialLicenseExists)
            {
                try
                {
                    // Called only when there is no license but TrialLicenseExists is true. In all
                    // other cases wasTrialJustExpired stays false.
                    wasTrialJustExpired = LicenseState.lv();
                }
                catch (InvalidOperationException ex)
                {
                    // On this path the trial-section, end-date, trial-button and label values keep
                    // what the previous refresh set. The three properties above are already
                    // updated, and the error banner stays until dismissed.
                    Serilog.Log.Error(ex, StringTable.ti(1956481283));
                    ShowStatus(StringTable.ti(1956481406), StatusTone.Error, 0);
                    return;
                }
            }

            // Example: no license, a trial present and lv returning true give false. A valid full
            // license also gives false.
            IsTrialSectionEnabled = !wasTrialJustExpired && !(hasLicense && isLicenseValid);

            // If exists is false, the date is blank. If exists is true and ln yields null, fixed
            // fallback text is used instead of a formatted value.
            TrialEndDate = exists ? LicenseState.ln()?.ToString(StringTable.ti(1956508832)) ?? StringTable.ti(1956508892) : string.Empty;

            // Example: no license, a trial present and exists true give false. No license and no
            // trial give true. Any license gives false.
            CanGetTrialLicense = (!TrialLicenseExists || !exists) && !hasLicense;


            // There are six label outcomes: a valid license, an invalid license, three trial cases
            // (lv true, exists true, neither), and no license with no trial.
            if (hasLicense)
            {
                if (isLicenseValid)
                {
                    StatusLabel.Content = StringTable.ti(1956508870);
                    StatusLabel.Foreground = Brushes.Green;
                }
                else
                {
                    StatusLabel.Content = StringTable.ti(1956508903);
                    StatusLabel.Foreground = Brushes.Red;
                }
            }
            else if (TrialLicenseExists)
            {
                if (wasTrialJustExpired)
                {
                    StatusLabel.Content = StringTable.ti(1956508934);
                    StatusLabel.Foreground = Brushes.OrangeRed;
                }
                else if (exists)
                {
                    StatusLabel.Content = StringTable.ti(1956508972);
                    StatusLabel.Foreground = Brushes.DarkGoldenrod;
                }
                else
                {
                    StatusLabel.Content = StringTable.ti(1956509001);
                    StatusLabel.Foreground = Brushes.DarkGoldenrod;
                }
            }
            else
            {
                StatusLabel.Content = StringTable.ti(1956509077);
                StatusLabel.Foreground = Brushes.OrangeRed;
            }
        }
        private void OnBuyFullLicenseClick(object sender, RoutedEventArgs e) { LicenseService.bnk(); }

        private async void OnActivateLicenseClick(object sender, RoutedEventArgs e)
        {
            ShowStatus(StringTable.ti(1956509358), StatusTone.Info, 0);

            // A synchronous Invoke at Render priority from the UI thread lets queued work of
            // higher priority run first, so the info banner is drawn before the long call starts.
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);


            // The short delay yields to the dispatcher once more before the work is handed off.
            await Task.Delay(10);

            // arx runs on a pool thread. ConfigureAwait(true) resumes on the UI thread, which the
            // banner and property updates after it need.
            bool activated = await Task.Run(() => ServerService.arx()).ConfigureAwait(true);


            if (activated)
            {
                RefreshLicenseState();
                ShowStatus(StringTable.ti(1956509436), StatusTone.Success, 5);
                // The restart button is enabled only on success; a failure leaves it as it was.
                EnableRestartButton = true;
            }
            else
            {
                ShowStatus(StringTable.ti(1956509447), StatusTone.Error, 0);
            }
            // Brings the dialog back to the foreground after the wait, whether activation
            // succeeded or not.
            Activate();
        }
        private async void OnGetTrialLicenseClick(object sender, RoutedEventArgs e)
        {
            // Repeat clicks are ignored while a request is in flight. The finally block clears the
            // flag even when bnj throws, so the button works again afterwards.
            if (isRequestingTrial) return;
            isRequestingTrial = true;

            ShowStatus(StringTable.ti(1956509534), StatusTone.Info, 0);

            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);


            await Task.Delay(10);

            try
            {
                bool received = await Task.Run(() => LicenseService.bnj()).ConfigureAwait(true);
                // Both flags are read after bnj returns. Success needs a true result and both lm
                // and ld true afterwards. A true result without them gives a different error
                // banner from a false result.
                bool trialExists = LicenseState.lm();
                bool trialValid = LicenseState.ld();



                if (received)
                {
                    if (trialExists && trialValid)
                    {
                        RefreshLicenseState();
                        ShowStatus(StringTable.ti(1956509549), StatusTone.Success, 5);
                        EnableRestartButton = true;
                    }
                    else
                    {
                        ShowStatus(StringTable.ti(1956509577), StatusTone.Error, 0);
                    }
                }
                else
                {
                    ShowStatus(StringTable.ti(1956509658), StatusTone.Error, 0);
                }
            }
            finally
            {
                isRequestingTrial = false;

            }
        }
        protected void RaisePropertyChanged(string arg) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(arg));


        /// <summary>
        /// The flag is set before Close, so anything reacting to the close already sees it as true.
        /// </summary>
        private void OnRestartClick(object sender, RoutedEventArgs e) { SetRestartPending(true); Close(); }
        private void OnDismissStatusClick(object sender, RoutedEventArgs e) { HideStatus(); }
        private void OnImportLicenseClick(object sender, RoutedEventArgs e)
        {
            ImportLicenseFile();
        }
        private void ImportLicenseFile()
        {
            // The file picker opens in the local application data folder.
            var dlg = new OpenFileDialog { Title = StringTable.ti(1956509145), Filter = StringTable.ti(1956509171), InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) };
            // ShowDialog returns a nullable bool, so only an explicit true continues; cancelling
            // does nothing.
            if (dlg.ShowDialog() == true)
            {
                string filePath = dlg.FileName;
                // A path that no longer exists after being chosen gets its own error banner and
                // never reaches bni.
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        bool imported = LicenseService.bni(filePath);

                        if (imported)
                        {
                            RefreshLicenseState();
                            ShowStatus(StringTable.ti(1956508169), StatusTone.Success, 5);
                            EnableRestartButton = true;
                        }
                        else
                        {
                            ShowStatus(StringTable.ti(1956508252), StatusTone.Error, 0);
                        }
                        // Runs after both success and failure, so the window is refocused and
                        // state re-read after every import attempt, even though the success branch
                        // has already refreshed once.
                        Activate();
                        RefreshLicenseState();
                    }
                    catch (Exception ex)
                    {
                        // An exception from bni, Activate or either refresh is logged and shown as
                        // a persistent error banner instead of leaving the click handler.
                        Serilog.Log.Error(ex, StringTable.ti(1956508308));
                        ShowStatus(StringTable.ti(1956508339), StatusTone.Error, 0);
                    }
                }
                else
                {
                    ShowStatus(StringTable.ti(1956508388), StatusTone.Error, 0);
                }
            }
        }
    }
}
