using Serilog;
using System.Windows;

namespace App.CountSelection
{
    /// <summary>Gets a window ready to take the main window's place on screen.</summary>
    internal static class WindowLauncher
    {
        /// <summary>Places the window, before it is shown, as a normal window filling the work area, like the main window.</summary>
        internal static void PlaceWindow(Window window)
        {
            Rect area = SystemParameters.WorkArea;
            window.WindowState = WindowState.Normal;
            window.Left = area.Left;
            window.Top = area.Top;
            window.Width = area.Width;
            window.Height = area.Height;
            Log.Information("Placed {Window} on the work area", window.GetType().Name);
        }
    }
}
