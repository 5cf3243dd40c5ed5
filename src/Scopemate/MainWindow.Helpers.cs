/*
 * Holds the window's bindable state, the reset that empties the drawing canvas, and the loading,
 * turning and saving of a photo that sits under the drawings. Properties that the view reads raise
 * PropertyChanged through NotifyPropertyChanged. ClearCanvas detaches the mouse handlers from the
 * shapes, resets the draft state and shape lists, empties the canvas, and then puts back the
 * photo, the two edge guide zones, a gray dashed frame and the two editor overlays.
 * LoadAndDisplayImage fits and centres a photo, RotateImage turns and refits it, and
 * SaveEditedImage renders the canvas and crops it to the photo's on-screen box. EditingImage is
 * true from a load until a successful save or close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Serilog;
using Scopemate.Models;
using ScopemateShared.Models;
using Scopemate.Helpers;

namespace Scopemate
{
    internal sealed partial class MainWindow
    {
        #region Properties

        /// <summary>
        /// Raised by DoneButton_Click once any save prompt is settled; the window does not close
        /// itself.
        /// </summary>
        internal event EventHandler? CloseRequested;

        /// <summary>
        /// While true, Window_MouseLeftButtonDown does not start a window drag.
        /// </summary>
        private bool ToolbarDimmed { get; set; }

        /// <summary>
        /// The setter notifies and logs on every assignment, including one that repeats the current
        /// mode.
        /// </summary>
        internal ModeEnum CurrentMode
        {
            get => _currentMode;
            set
            {
                _currentMode = value;
                NotifyPropertyChanged(nameof(CurrentMode));
                Log.Information("Current mode set to {Mode}", _currentMode);
            }
        }

        /// <summary>
        /// The line, angle label, start marker and end marker of the angle being moved, or null
        /// when no angle is picked up.
        /// </summary>
        public Tuple<Line, TextBlock, Ellipse, Ellipse>? SelectedSlopeLine { get; private set; }

        /// <summary>
        /// The last angle shown, formatted by FinishSlopeAngle with one decimal and a degree sign.
        /// </summary>
        private string AngleText
        {
            get => _angleText;
            set
            {
                _angleText = value;
                NotifyPropertyChanged(nameof(AngleText));
            }
        }

        public string OtherModeName => "Other Mode";

        internal LauncherWindow? Launcher { get; set; }

        /// <summary>
        /// True while a photo is on the canvas and unsaved. ClearCanvas keeps uiImg only while this
        /// is true, SaveEditedImage does nothing while it is false, and DoneButton_Click prompts to
        /// save only when it is true.
        /// </summary>
        public bool EditingImage
        {
            get => _editingImage;
            private set
            {
                _editingImage = value;
                NotifyPropertyChanged(nameof(EditingImage));
                Log.Information("Editing image set to {EditingImage}", _editingImage);
            }
        }

        /// <summary>
        /// Path the photo came from, which is also where SaveEditedImage writes.
        /// OpenImageForEditing sets it to null so that Done asks for a new file.
        /// </summary>
        internal string? LoadedPhotoPath { get; private set; }

        /// <summary>
        /// Path returned by ImageSavingHelpers.SaveBitmap after the last successful save.
        /// </summary>
        internal string? SavedImagePath { get; private set; }

        /// <summary>
        /// When this callback is null, LicenseButtonVisibility reports Collapsed.
        /// </summary>
        public Func<bool>? ShowLicenseWindow
        {
            get => _showLicenseWindow;
            set
            {
                _showLicenseWindow = value;
                NotifyPropertyChanged(nameof(ShowLicenseWindow));
            }
        }

        /// <summary>
        /// The value is clamped into 1..14, so 20 becomes 14 and 0.5 becomes 1. A change under 0.01
        /// from the current width is dropped and raises no notification.
        /// </summary>
        public double LineWidth
        {
            get => _lineWidth;
            set
            {
                var newWidth = Math.Max(1, Math.Min(14, value));
                if (Math.Abs(newWidth - _lineWidth) < 0.01) return;

                _lineWidth = newWidth;
                NotifyPropertyChanged(nameof(LineWidth));
            }
        }

        public List<Models.LineWidthOption> LineWidthOptions { get; } = Models.LineWidthOption.GetDefaultOptions();

        public Visibility LicenseButtonVisibility
        {
            get
            {
                if (ShowLicenseWindow == null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        #endregion

        #region Color Management

        /// <summary>
        /// Weights red, green and blue by 0.299, 0.587 and 0.114 to get luma in 0..1. A colour at
        /// or below 0.5 gets a white backing and a lighter one gets a black backing, both at alpha
        /// 175. Pure red (255,0,0) gives 0.299, so it gets white; yellow (255,255,0) gives 0.886,
        /// so it gets black.
        /// </summary>
        private Brush CreateCanvasContrastBackgroundBrush()
        {
            if (!((0.299 * toolbar.SelectedColor.R + 0.587 * toolbar.SelectedColor.G + 0.114 * toolbar.SelectedColor.B) / 255 > 0.5))
            {
                return new SolidColorBrush(Color.FromArgb(175, 255, 255, 255));
            }
            return new SolidColorBrush(Color.FromArgb(175, 0, 0, 0));
        }

        /// <summary>
        /// A new brush is made on each call, so changing the toolbar colour later does not recolour
        /// shapes that already exist.
        /// </summary>
        private SolidColorBrush CreateCurrentCanvasLineBrush()
        {
            return new SolidColorBrush(toolbar.SelectedColor);
        }

        #endregion

        #region Canvas Clearing

        /// <summary>
        /// Handlers are detached before Children.Clear because several of the detach steps find
        /// shapes by walking CanvasArea.Children; once the canvas is cleared they would find
        /// nothing.
        /// </summary>
        private void ClearCanvas()
        {
            try
            {
                DetachTextBlockHandlers();
                DetachLineHandlers();
                DetachRectangleHandlers();
                _yAxisDrawing.RemoveFromCanvas(CanvasArea);
                ResetDrawingState();
                ClearShapeCollections();
                // The handler is removed while _attachedTextBlock still refers to the block; the
                // field is nulled only afterwards.
                DetachAttachedTextBlockHandler();
                _attachedTextBlock = null;

                // These are the elements that survive a clear. The photo is kept only while
                // EditingImage is true, so drawings go but an open photo stays.
                var preservedElements = new List<UIElement>();
                if (EditingImage && uiImg != null)
                    preservedElements.Add(uiImg);
                if (_leftGuideZone != null)
                    preservedElements.Add(_leftGuideZone);
                if (_bottomGuideZone != null)
                    preservedElements.Add(_bottomGuideZone);

                // The frame is recognised only by its look: a gray stroke, a non-empty dash
                // pattern and hit testing turned off. A rectangle drawn by the user is
                // hit-testable, so it never matches.
                var dashedFrame = CanvasArea.Children.OfType<Rectangle>().FirstOrDefault(r =>
                    r.Stroke == Brushes.Gray &&
                    r.StrokeDashArray != null &&
                    r.StrokeDashArray.Count > 0 &&
                    !r.IsHitTestVisible);
                if (dashedFrame != null)
                    preservedElements.Add(dashedFrame);

                CanvasArea.Children.Clear();

                // Each Insert(0) pushes the earlier inserts up. With list order photo, left zone,
                // bottom zone, the result is bottom zone, left zone, photo, so the photo ends
                // above the zones. The frame is then added on top.
                foreach (var element in preservedElements)
                {
                    if (element == uiImg)
                        CanvasArea.Children.Insert(0, element);
                    else if (element == _leftGuideZone || element == _bottomGuideZone)
                        CanvasArea.Children.Insert(0, element);
                    else
                        CanvasArea.Children.Add(element);
                }

                // The editors are added back even when they are collapsed, so their content and
                // position survive a clear. Their Visibility decides whether they show.
                if (_pistonChartEditor != null)
                    CanvasArea.Children.Add(_pistonChartEditor);
                if (_phaseRulerEditor != null)
                    CanvasArea.Children.Add(_phaseRulerEditor);

                // Resizes the kept zones to the canvas's current size.
                UpdateGuideZones();
                Log.Information("Canvas cleared");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error clearing the canvas");
                ShowErrorMessage("Failed to clear the canvas");
            }
        }

        /// <summary>
        /// CommitTextBox attaches these handlers through WeakEventManager, so they are removed the
        /// same way. Only text blocks that are still children are reached.
        /// </summary>
        private void DetachTextBlockHandlers()
        {
            foreach (var textBlock in CanvasArea.Children.OfType<TextBlock>())
            {
                WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(textBlock, "MouseLeftButtonDown", TextBlock_HandleMouseDown);
            }
        }

        /// <summary>
        /// Covers the draft preview line, every Line on the canvas, and for each stored angle its
        /// line and label handlers.
        /// </summary>
        private void DetachLineHandlers()
        {
            _yAxisDrawing.DetachHandlers();
            _previewLine.MouseLeftButtonDown -= Line_HandleLeftMouseDown;

            foreach (var line in CanvasArea.Children.OfType<Line>())
            {
                line.MouseLeftButtonDown -= Line_HandleLeftMouseDown;
            }
            foreach (var slopeLine in _slopeAngleLines)
            {
                slopeLine.Item1.MouseLeftButtonDown -= SlopeLine_HandleLeftMouseDown;
                slopeLine.Item2.MouseDown -= SlopeTextBlock_HandleMouseDown;
            }
        }

        /// <summary>
        /// Rectangles are reached three ways: the _rectangles list, the draft rectangle and any
        /// Rectangle child. Removing a handler that is not attached has no effect, so overlaps
        /// between these sets do no harm.
        /// </summary>
        private void DetachRectangleHandlers()
        {
            foreach (var rect in _rectangles)
            {
                rect.MouseLeftButtonDown -= Rectangle_HandleLeftMouseDown;
            }
            if (_spanPair.RectangleInProgress != null)
            {
                _spanPair.RectangleInProgress.MouseLeftButtonDown -= Rectangle_HandleLeftMouseDown;
            }
            foreach (var rect in CanvasArea.Children.OfType<Rectangle>())
            {
                rect.MouseLeftButtonDown -= Rectangle_HandleLeftMouseDown;
            }
        }

        /// <summary>
        /// Removes the weak handler from the block that currently follows the pointer.
        /// </summary>
        private void DetachAttachedTextBlockHandler()
        {
            WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(_attachedTextBlock!, "MouseLeftButtonDown", TextBlock_HandleMouseDown);
        }

        /// <summary>
        /// With every draft point cleared, the next click starts a new line, rectangle or angle
        /// instead of finishing an old one.
        /// </summary>
        private void ResetDrawingState()
        {
            _yAxisDrawing.ResetDrawingState();
            _isSlopeDrawing = false;
            _spanPair.FirstCornerInAuthoredSpace = null;
            _spanPair.SecondCornerInAuthoredSpace = null;
            _temporaryLineStartPoint = null;
            _temporaryLineEndPoint = null;
        }

        private void ClearShapeCollections()
        {
            _yAxisDrawing.ClearCollections();
            ClearGuides();
            _slopeAngleLines.Clear();
            _penStrokes.Clear();
            _rectangles.Clear();
            _lines.Clear();
        }

        /// <summary>
        /// Handles lose their drag handler before the list is emptied. The handle and line elements
        /// leave with Children.Clear.
        /// </summary>
        private void ClearGuides()
        {
            foreach (var guide in _guides)
            {
                if (guide.Handle != null)
                {
                    guide.Handle.MouseLeftButtonDown -= GuideHandle_MouseLeftButtonDown;
                }
            }
            _guides.Clear();
        }

        #endregion

        #region Image Management

        /// <summary>
        /// Only removes the photo from view. It does not save, and nothing is written to disk.
        /// </summary>
        private void CloseImage()
        {
            if (uiImg != null)
            {
                CanvasArea.Children.Remove(uiImg);
                uiImg = null;
            }
            EditingImage = false;
            LoadedPhotoPath = null;
            Log.Information("Image closed");
        }

        /// <summary>
        /// Returns without a message when the path is empty or the file is absent. The canvas has
        /// to be laid out first because the fit uses its ActualWidth and ActualHeight.
        /// </summary>
        internal void LoadAndDisplayImage(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !global::System.IO.File.Exists(path))
                    return;

                var canvasWidth = CanvasArea.ActualWidth;
                var canvasHeight = CanvasArea.ActualHeight;

                if (Math.Abs(canvasWidth) < 0.0001 || Math.Abs(canvasHeight) < 0.0001)
                {
                    ShowErrorMessage(
                        "The main canvas has not been sized yet, so the image could not be loaded. " +
                        "Try again after the window has finished loading.");
                    Log.Warning("LoadAndDisplayImage aborted: CanvasArea has zero size.");
                    return;
                }

                // OnLoad decodes the whole file during EndInit, so the file is not kept open
                // afterwards. IgnoreImageCache makes a repeated path be read again from disk.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();

                // Determine scale to fit canvas while preserving aspect ratio
                var scaleX = canvasWidth / bitmap.PixelWidth;
                var scaleY = canvasHeight / bitmap.PixelHeight;
                // The smaller scale makes the photo fit both ways. A 1600x900 canvas and a
                // 4000x3000 photo give scaleX 0.4 and scaleY 0.3, so the scale is 0.3 and the
                // photo shows at 1200x900. Pixel sizes are used, not DPI-adjusted sizes.
                var scale = Math.Min(scaleX, scaleY);

                var displayWidth = bitmap.PixelWidth * scale;
                var displayHeight = bitmap.PixelHeight * scale;

                // Width and height already keep the aspect ratio, so Fill does not distort. Left
                // and top alignment leave Canvas.SetLeft and SetTop in full control of placement.
                uiImg = new Image
                {
                    Source = bitmap,
                    Width = displayWidth,
                    Height = displayHeight,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

                // Center inside the canvas
                Canvas.SetLeft(uiImg, (canvasWidth - displayWidth) / 2);
                // In the example above, left is (1600-1200)/2 = 200 and top is 0.
                Canvas.SetTop(uiImg, (canvasHeight - displayHeight) / 2);

                // The clear keeps uiImg only while EditingImage is already true, so the check below
                // adds the new image when that flag is false.
                ClearCanvas();
                if (!CanvasArea.Children.Contains(uiImg))
                    CanvasArea.Children.Add(uiImg);
                // The path and the flag are set only after the photo is on the canvas, so a
                // failure above leaves the previous values in place.
                LoadedPhotoPath = path;
                EditingImage = true;
                Log.Information("Loaded image: {Path}", path);
            }
            catch (global::System.IO.FileNotFoundException ex)
            {
                Log.Error(ex, "Image file not found: {Path}", path);
                ShowErrorMessage("That image file could not be found.");
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, "Image format not supported: {Path}", path);
                ShowErrorMessage(
                    "Scopemate could not open that image because its file format is not supported.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load image");
                ShowErrorMessage("Failed to load image");
            }
        }

        /// <summary>
        /// Renders the whole canvas, drawings included, and keeps only the area of the first Image
        /// child. Drawings that lie outside the photo's box are left out of the saved file.
        /// </summary>
        private void SaveEditedImage()
        {
            if (!EditingImage)
                return;

            try
            {
                var image = CanvasArea.Children.OfType<Image>().FirstOrDefault();
                if (image == null)
                {
                    ShowErrorMessage("There is no image to save.");
                    Log.Warning("Image save aborted: no image on the canvas.");
                    return;
                }

                // The size is truncated to whole pixels. At 96 DPI one pixel equals one
                // device-independent unit, so canvas coordinates can be used directly as crop
                // coordinates.
                var renderBitmap = new RenderTargetBitmap(
                    (int)CanvasArea.ActualWidth,
                    (int)CanvasArea.ActualHeight,
                    96, 96,
                    PixelFormats.Pbgra32);
                renderBitmap.Render(CanvasArea);

                // An unplaced image (NaN position) or a zero-size image gives no usable box, and
                // the save stops with EditingImage still true.
                if (!TryGetImageBounds(image, out var bounds))
                {
                    ShowErrorMessage("The image area could not be determined.");
                    Log.Warning("Image save aborted: image bounds are empty.");
                    return;
                }

                var croppedBitmap = new CroppedBitmap(renderBitmap, bounds);

                // EditingImage is cleared only after SaveBitmap returns. If SaveBitmap throws, the
                // flag stays true, and DoneButton_Click relies on that to keep the window open.
                SavedImagePath = ImageSavingHelpers.SaveBitmap(croppedBitmap, LoadedPhotoPath);
                EditingImage = false;
                Log.Information("Image saved to {Path}", LoadedPhotoPath);
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, "Image format not supported for saving");
                ShowErrorMessage("The image could not be saved in this format.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving image");
                ShowErrorMessage("Failed to save image");
            }
        }

        /// <summary>
        /// Takes the image's four laid-out corners, turns them about the RenderTransformOrigin
        /// point when the transform is a RotateTransform, and returns their axis-aligned box
        /// clamped to the parent canvas. Any other kind of transform is ignored.
        /// </summary>
        private static bool TryGetImageBounds(Image image, out Int32Rect bounds)
        {
            if (image == null)
            {
                bounds = default;
                return false;
            }

            double left = Canvas.GetLeft(image);
            double top = Canvas.GetTop(image);
            double width = image.ActualWidth;
            double height = image.ActualHeight;

            if (double.IsNaN(left) || double.IsNaN(top) || width <= 0 || height <= 0)
            {
                bounds = default;
                return false;
            }

            var rotation = image.RenderTransform as RotateTransform;
            var corners = new[]
            {
                new Point(left, top),
                new Point(left + width, top),
                new Point(left + width, top + height),
                new Point(left, top + height)
            };

            // With the origin at (0.5,0.5), a 400x300 image at (100,50) turns about (300,200).
            // Each corner goes through GeometryMath.RotatePoint with that centre and the angle.
            if (rotation != null)
            {
                var center = new Point(
                    left + width * image.RenderTransformOrigin.X,
                    top + height * image.RenderTransformOrigin.Y);

                for (int i = 0; i < 4; i++)
                {
                    corners[i] = GeometryMath.RotatePoint(corners[i], center, rotation.Angle);
                }
            }

            // The box counts as valid only if something is left after clamping; a photo pushed
            // wholly off the canvas yields zero width or height.
            bounds = GetClampedBounds(corners, image.Parent as Canvas);
            return bounds.Width > 0 && bounds.Height > 0;
        }

        /// <summary>
        /// Takes the min and max of the corners, clamps them to the canvas size when there is a
        /// canvas, then truncates to integers. On a 1600-wide canvas, X values from -20 to 1650
        /// become 0..1600. A minX of 10.7 becomes 10.
        /// </summary>
        private static Int32Rect GetClampedBounds(Point[] corners, Canvas? canvas)
        {
            double minX = corners.Min(p => p.X);
            double minY = corners.Min(p => p.Y);
            double maxX = corners.Max(p => p.X);
            double maxY = corners.Max(p => p.Y);

            if (canvas != null)
            {
                minX = GeometryMath.Clamp(minX, 0, canvas.ActualWidth);
                maxX = GeometryMath.Clamp(maxX, 0, canvas.ActualWidth);
                minY = GeometryMath.Clamp(minY, 0, canvas.ActualHeight);
                maxY = GeometryMath.Clamp(maxY, 0, canvas.ActualHeight);
            }

            return new Int32Rect((int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY));
        }

        /// <summary>
        /// The RotateTransform is created on first use and centred at (0.5,0.5), so the photo turns
        /// about its own middle. The angle wraps with %, which keeps the sign: -90 stays -90, and
        /// 270 plus 90 gives 0.
        /// </summary>
        private void RotateImage(double degrees)
        {
            if (uiImg == null)
                return;

            var rotation = uiImg.RenderTransform as RotateTransform;
            if (rotation == null)
            {
                rotation = new RotateTransform(0);
                uiImg.RenderTransform = rotation;
                uiImg.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            rotation.Angle = (rotation.Angle + degrees) % 360;

            var source = uiImg.Source as BitmapSource;
            if (source == null)
                return;

            // Taking the absolute value lets -90 and -270 count as sideways too. For those angles
            // the fit swaps the photo's width and height.
            double normalizedAngle = Math.Abs(rotation.Angle % 360);
            double tolerance = 0.0001;
            bool isSideways = Math.Abs(normalizedAngle - 90) < tolerance || Math.Abs(normalizedAngle - 270) < tolerance;

            double canvasWidth = CanvasArea.ActualWidth;
            double canvasHeight = CanvasArea.ActualHeight;
            double fitWidth = isSideways ? source.PixelHeight : source.PixelWidth;
            double fitHeight = isSideways ? source.PixelWidth : source.PixelHeight;
            double scaleX = canvasWidth / fitWidth;
            double scaleY = canvasHeight / fitHeight;
            // A 4000x3000 photo turned to 90 on a 1600x900 canvas fits as 3000x4000. scaleX is
            // 0.533 and scaleY is 0.225, so the scale is 0.225. Width and Height become 900x675 in
            // unrotated terms, and the turned photo shows 675 wide and 900 tall.
            double scale = Math.Min(scaleX, scaleY);

            uiImg.Width = source.PixelWidth * scale;
            uiImg.Height = source.PixelHeight * scale;
            // The new size takes effect now rather than on the next layout pass, so ActualWidth
            // and ActualHeight, which TryGetImageBounds reads, are current.
            uiImg.UpdateLayout();
            CanvasArea.UpdateLayout();

            // The layout box is centred: left (1600-900)/2 = 350 and top (900-675)/2 = 112.5 in
            // the example. Because the turn is about the middle, the turned photo is centred as
            // well.
            Canvas.SetLeft(uiImg, (canvasWidth - uiImg.Width) / 2);
            Canvas.SetTop(uiImg, (canvasHeight - uiImg.Height) / 2);

            Log.Information("Image rotated to {Angle} degrees", rotation.Angle);
        }

        /// <summary>
        /// Blocks until the user closes the box.
        /// </summary>
        private static void ShowErrorMessage(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called by the property setters, and once more by SwitchToMode for CurrentMode.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
