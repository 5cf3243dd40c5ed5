using Serilog;
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace App.CountSelection
{
    /// <summary>Writes the edited picture to disk.</summary>
    internal static class BitmapSaver
    {
        /// <summary>
        /// Writes the bitmap as a PNG file at the path, with its extension made ".png" so the file
        /// name matches its content, and returns the path written.
        /// </summary>
        internal static string SaveCropped(CroppedBitmap bitmap, string path)
        {
            string target = string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)
                ? path
                : Path.ChangeExtension(path, ".png");
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
            Log.Information("Edited image written to {Path}", target);
            return target;
        }
    }
}
