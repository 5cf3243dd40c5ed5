using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace App.CountSelection
{
    /// <summary>
    /// Runs the program for ApplicationHost: starts the log, builds and wires MainWindow, and closes
    /// the log on exit.
    /// </summary>
    internal sealed class AppController : IDisposable
    {
        private readonly ApplicationHost _app;
        private MainWindow _mainWindow;

        /// <summary>Keeps the application and starts the file log under LocalApplicationData.</summary>
        internal AppController(ApplicationHost app)
        {
            _app = app;
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam Labs", "Scopemate", "log-.txt");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(logPath, rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Information("Application starting");
        }

        /// <summary>Creates MainWindow, wires its licence window, results window and close request, and shows it.</summary>
        internal void OnStartup(StartupEventArgs e)
        {
            _mainWindow = new MainWindow();
            _mainWindow.Closed += (sender, args) => _mainWindow = null;
            _mainWindow.ShowLicenseWindow = ShowLicenseWindow;
            _mainWindow.SetResultsWindowFactory(CreateResultsWindow);
            _mainWindow.AddCloseRequestedHandler(MainWindow_CloseRequested);
            if (e.Args.Length > 0)
            {
                string path = Path.GetFullPath(e.Args[0]);
                // LoadImage refuses a canvas with no size, so the picture waits for the first render.
                _mainWindow.ContentRendered += (sender, args) => _mainWindow.OpenImageForEditing(path);
            }
            _mainWindow.Show();
            Log.Information("Main window shown");
        }

        /// <summary>Shows the licence window as a dialog and restarts the program when it asks to.</summary>
        private bool ShowLicenseWindow()
        {
            LicenseWindow window = new LicenseWindow { Owner = _mainWindow };
            window.ShowDialog();
            if (window.IsCloseRequested())
            {
                // A licence change takes effect only in a new MainWindow.
                Log.Information("Restarting after a licence change");
                Process.Start(Environment.ProcessPath);
                _app.Shutdown();
            }
            return window.IsCloseRequested();
        }

        /// <summary>Builds the results window, which brings MainWindow back when it closes.</summary>
        private TransparencyEditorWindow CreateResultsWindow()
        {
            TransparencyEditorWindow window = new TransparencyEditorWindow();
            window.Closed += ResultsWindow_Closed;
            return window;
        }

        /// <summary>Forgets the closed results window, so the next request builds a new one, and shows MainWindow again.</summary>
        private void ResultsWindow_Closed(object sender, EventArgs e)
        {
            // During shutdown MainWindow may already be closed and cannot be shown.
            if (_mainWindow == null)
            {
                return;
            }
            _mainWindow.SetResultsWindow(null);
            _mainWindow.Show();
            Log.Information("Returned from the results window");
        }

        /// <summary>Ends the application when MainWindow asks to close, since it never closes itself.</summary>
        private void MainWindow_CloseRequested(object sender, EventArgs e)
        {
            Log.Information("Close requested");
            _app.Shutdown();
        }

        /// <summary>Closes and flushes the log.</summary>
        internal void OnExit(ExitEventArgs e)
        {
            Log.Information("Application exiting with code {ExitCode}", e.ApplicationExitCode);
            Log.CloseAndFlush();
        }

        /// <summary>Unhooks MainWindow and closes the log; safe to run after OnExit.</summary>
        public void Dispose()
        {
            if (_mainWindow != null)
            {
                _mainWindow.RemoveCloseRequestedHandler(MainWindow_CloseRequested);
                _mainWindow = null;
            }
            Log.CloseAndFlush();
        }
    }
}
