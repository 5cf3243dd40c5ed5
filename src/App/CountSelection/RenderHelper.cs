using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.CountSelection
{
    /// <summary>Brushes, chart placement and image bounds for drawing on the canvas.</summary>
    internal static class RenderHelper
    {
        /// <summary>Makes a solid brush of the colour.</summary>
        internal static Brush CreateBrush(Color color)
        {
            return new SolidColorBrush(color);
        }

        /// <summary>Gets the phase ruler's placement on the canvas as (width, height, top, left), so the piston chart can line up with it.</summary>
        internal static (double Width, double Height, double Top, double Left) GetPhaseRulerPlacement(PhaseRuler ruler)
        {
            return (ruler.GetLastWidth(), ruler.GetLastHeight(), Canvas.GetTop(ruler), Canvas.GetLeft(ruler));
        }

        /// <summary>Gets the piston chart's placement on the canvas as (width, height, top, left), so the phase ruler can line up with it.</summary>
        internal static (double Width, double Height, double Top, double Left) GetPistonChartPlacement(FiringOrderControl chart)
        {
            return (chart.GetChartWidth(), chart.GetChartHeight(), Canvas.GetTop(chart), Canvas.GetLeft(chart));
        }

        /// <summary>
        /// Gets the pixel area the image covers on its canvas (its turned footprint when rotated),
        /// cut to the canvas; false when the image has no position or size.
        /// </summary>
        internal static bool TryGetImageRect(Image image, out Int32Rect bounds)
        {
            bounds = default;
            if (image == null)
            {
                return false;
            }

            double left = Canvas.GetLeft(image);
            double top = Canvas.GetTop(image);
            double width = image.ActualWidth;
            double height = image.ActualHeight;
            if (double.IsNaN(left) || double.IsNaN(top) || width <= 0 || height <= 0)
            {
                return false;
            }

            Point[] corners =
            {
                new Point(left, top),
                new Point(left + width, top),
                new Point(left + width, top + height),
                new Point(left, top + height)
            };
            // RotateImage turns the image about RenderTransformOrigin (its centre), so the corners
            // are turned the same way to find what the rendered canvas shows.
            if (image.RenderTransform is RotateTransform rotation)
            {
                RotateTransform turn = new RotateTransform(rotation.Angle,
                    left + width * image.RenderTransformOrigin.X, top + height * image.RenderTransformOrigin.Y);
                for (int i = 0; i < corners.Length; i++)
                {
                    corners[i] = turn.Transform(corners[i]);
                }
            }

            double minX = corners.Min(p => p.X);
            double minY = corners.Min(p => p.Y);
            double maxX = corners.Max(p => p.X);
            double maxY = corners.Max(p => p.Y);
            // CroppedBitmap throws for an area outside the rendered canvas, so the bounds are cut
            // to it.
            if (image.Parent is Canvas canvas)
            {
                minX = Math.Clamp(minX, 0, canvas.ActualWidth);
                maxX = Math.Clamp(maxX, 0, canvas.ActualWidth);
                minY = Math.Clamp(minY, 0, canvas.ActualHeight);
                maxY = Math.Clamp(maxY, 0, canvas.ActualHeight);
            }

            bounds = new Int32Rect((int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY));
            return bounds.Width > 0 && bounds.Height > 0;
        }
    }
}
