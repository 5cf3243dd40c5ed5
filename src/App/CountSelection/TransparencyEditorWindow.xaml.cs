using Annotation;
using Microsoft.Win32;
using ScopemateShared.Models;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace App.CountSelection
{
    /// <summary>
    /// The results window MainWindow hides itself for: pictures laid over each other in the
    /// transparency editor.
    /// </summary>
    internal sealed partial class TransparencyEditorWindow : Window
    {
        private readonly TransparencyImageEditor _editor = new TransparencyImageEditor();

        /// <summary>Builds the window with the transparency editor filling it below the add button.</summary>
        internal TransparencyEditorWindow()
        {
            InitializeComponent();
            EditorHost.Children.Add(_editor);
        }

        /// <summary>Opens the chosen picture files and adds each to the editor under its file name.</summary>
        private void AddPicturesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            foreach (string path in dialog.FileNames)
            {
                string name = Path.GetFileName(path);
                // The editor finds pictures by name, so a second picture with a name it holds
                // could never be selected.
                if (_editor.GetImages().Any(info => info.Name == name))
                {
                    Log.Warning("Picture {Name} is already in the results window", name);
                    continue;
                }
                try
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    _editor.AddImage(new TransparencyImageInfo { Name = name, OriginalBitmap = bitmap, TransparentBitmap = bitmap });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not open picture {Path}", path);
                    MessageBox.Show("Could not open " + name + ": " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>Releases the editor's pictures when the window closes.</summary>
        protected override void OnClosed(EventArgs e)
        {
            _editor.Dispose();
            base.OnClosed(e);
        }
    }
}
