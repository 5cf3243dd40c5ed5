/*
 * Hosts the WPF application around one AppController, which is built in the constructor and
 * receives the startup and exit calls. A failure while building the controller is traced, shown in
 * an error box and rethrown. A failure during startup is traced and shown, then ends the
 * application through Shutdown. Disposal follows the dispose pattern: Dispose releases the
 * controller once, and the finalizer only marks the host as released.
 */
using System;
using System.Windows;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace App.CountSelection
{
    internal sealed partial class ApplicationHost : System.Windows.Application, IDisposable
    {
        private AppController _app;

        internal ApplicationHost()
        {
            try
            {
                _app = new AppController(this);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(StringTable.bmt(-1893457457), ex));
                MessageBox.Show(StringTable.bmt(-1893457412) + ex.Message + StringTable.bmt(-1893457515), StringTable.bmt(-1893457825), MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing passes the failure on to whatever creates the host, after the user
                // has seen the message.
                throw;
            }
        }

        ~ApplicationHost()
        {
            this.ReleaseResources(false);
        }

        private bool _disposed;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("App::OnStartup");
                base.OnStartup(e);
                // Base startup runs first, so the controller starts after the Startup event
                // handlers have run.
                _app.OnStartup(e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(StringTable.bmt(-1893457906), ex));
                MessageBox.Show(StringTable.bmt(-1893457888) + ex.Message, StringTable.bmt(-1893457721), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("App::Application_Startup");
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // The controller handles exit before the base class raises the Exit event.
            _app.OnExit(e);
            base.OnExit(e);
        }

        /// <summary>
        /// The disposing flag is true only when called from Dispose. A finalizer call leaves the
        /// controller untouched but still sets _disposed, so any later call does nothing.
        /// </summary>
        protected void ReleaseResources(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _app?.Dispose();
            }
            this._disposed = true;
        }

        public void Dispose()
        {
            this.ReleaseResources(true);
            GC.SuppressFinalize(this);
        }
    }
}
