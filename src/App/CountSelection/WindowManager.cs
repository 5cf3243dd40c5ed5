using Serilog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.CountSelection
{
    /// <summary>The main window's size, state, background-scale combo and close-time cleanup.</summary>
    internal static class WindowManager
    {
        /// <summary>Fills the scale combo with 0 to 1 in steps of 0.1 and selects 0, which applies the first scale.</summary>
        internal static void InitializeScaleComboBox(ComboBox comboBox)
        {
            comboBox.ItemsSource = new List<double> { 0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1 };
            comboBox.SelectedIndex = 0;
            comboBox.FontSize = 16;
        }

        /// <summary>
        /// Sets the canvas background opacity from the selected scale step (index 3 gives alpha
        /// 0.3 x 255 = 76); alpha never drops below 1, so a "0" canvas still takes mouse clicks.
        /// </summary>
        internal static void ApplyScale(ComboBox comboBox, Canvas canvas)
        {
            if (comboBox.SelectedIndex < 0)
            {
                return;
            }
            double percentage = comboBox.SelectedIndex / 10.0;
            byte alpha = (byte)(percentage * 255);
            if (alpha == 0)
            {
                alpha = 1;
            }
            canvas.Background = new SolidColorBrush(Color.FromArgb(alpha, 52, 73, 94));
            Log.Information("Canvas background scale changed - Percentage: {Percentage}, Alpha: {Alpha}", percentage, alpha);
        }

        /// <summary>Makes the window fill the work area (a maximize that leaves the taskbar visible).</summary>
        internal static void ApplyFakeMaximize(Window window)
        {
            SetBounds(window, SystemParameters.WorkArea);
        }

        /// <summary>Turns a real maximize into a normal window that fills the work area.</summary>
        internal static void HandleStateChanged(Window window)
        {
            if (window.WindowState != WindowState.Maximized)
            {
                return;
            }
            window.WindowState = WindowState.Normal;
            SetBounds(window, SystemParameters.WorkArea);
        }

        /// <summary>Runs the close-time cleanup: first the firing-order upload, then the canvas clear.</summary>
        internal static void Cleanup(Action uploadFiringOrder, Action clearCanvas)
        {
            uploadFiringOrder?.Invoke();
            clearCanvas?.Invoke();
            Log.Information("Main window cleanup done");
        }

        /// <summary>Moves and sizes the window to the area.</summary>
        private static void SetBounds(Window window, Rect area)
        {
            window.Left = area.Left;
            window.Top = area.Top;
            window.Width = area.Width;
            window.Height = area.Height;
        }
    }
}
