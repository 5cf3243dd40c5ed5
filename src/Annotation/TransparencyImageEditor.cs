/*
 * Hosts a canvas of images, one per TransparencyImageInfo, and a name combo box whose selection
 * decides which image is on top, which one can be dragged, and which one the scale and position
 * boxes edit. Models live in _imageInfos and their canvas Image controls in canvasImages, matched
 * only by Name. AddImage, RemoveImage, SetImageBitmap and ClearImages keep the two lists and the
 * combo items in step. A drag starts with a left press on the selected image outside the edge
 * zone, moves it by pointer deltas with an optional axis lock, and ends on mouse up. Scale is
 * always relative to the transparent bitmap's own Width and Height, and _updatingSize stops
 * code-driven writes to the scale box from being applied again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScopemateShared.Models;
using Serilog;
using Xceed.Wpf.Toolkit;

namespace Annotation
{
    internal sealed partial class TransparencyImageEditor : UserControl, IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Pairs each canvas Image with the name of the info it shows. Lookups take the first
        /// match, and a miss gives a default tuple whose Image is null, which the callers test for.
        /// </summary>
        private readonly List<(Image Image, string Name)> canvasImages = new();
        /// <summary>
        /// Models given to the editor; GetImages exposes them read-only, and the handlers find a
        /// model's canvas image by Name.
        /// </summary>
        private readonly List<TransparencyImageInfo> _imageInfos = new();
        /// <summary>
        /// Drag state: set by a left press on the selected image and cleared on mouse up or
        /// dispose. dragStartPoint moves to the latest pointer position on every move, so each move
        /// applies only the step since the previous one.
        /// </summary>
        private bool isDragging;
        private Point dragStartPoint;
        private Image? dragImage;
        /// <summary>
        /// Set while code itself writes scaleUpDown.Value, so ScaleUpDown_ValueChanged ignores that
        /// write instead of running ApplyScale again.
        /// </summary>
        private bool _updatingSize = false;   // prevents recursion
        /// <summary>
        /// Copied from the two lock toggles when a drag starts, so flipping a toggle mid-drag takes
        /// effect only on the next drag.
        /// </summary>
        private bool isXAxisLocked;
        private bool isYAxisLocked;

        internal TransparencyImageEditor()
        {
            InitializeComponent();

            // _imageInfos is still empty here and AddImage is the method that fills it, so this
            // loop adds no images at construction.
            InitializeImages();
            BringSelectedImageToFront();
        }

        internal ReadOnlyCollection<TransparencyImageInfo> GetImages() => _imageInfos.AsReadOnly();

        private void ImageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (imageNameCombo.SelectedItem is string selected)
            {
                Log.Debug("[n] Image selector changed to '{Name}'", selected);

                // The image is raised first, then both boxes are refilled from the newly selected
                // image's current size and position.
                BringSelectedImageToFront(); // Bring selected image to front
                UpdateScaleBox();
                UpdatePositionBoxes();
            }
        }

        private void UpdatePositionBoxes()
        {
            if (imageNameCombo.SelectedItem is not string selected) return;

            var selectedModel = GetImages().
                FirstOrDefault(x => x.Name == selected);

            if (selectedModel == null) return;

            // If no canvas image has this name, the default tuple's Image is null and the method
            // returns without touching the boxes.
            var img = canvasImages.FirstOrDefault(x => x.Name == selected).Image;

            if (img == null) return;
            if (selectedModel.TransparentBitmap == null) return;

            // X => Canvas left, Y => Canvas top
            leftUpDown.Text = Canvas.GetLeft(img).ToString();
            // topUpDown holds Canvas top, and its ValueChanged handler (TopUpDown_ValueChanged)
            // writes Y, so the pairing stays consistent.
            topUpDown.Text = Canvas.GetTop(img).ToString();
        }

        private void UpdateScaleBox()
        {
            if (imageNameCombo.SelectedItem is not string selected) return;

            var selectedModel = GetImages()
                .FirstOrDefault(x => x.Name == selected);

            if (selectedModel == null) return;

            var img = canvasImages.FirstOrDefault(x => x.Name == selected).Image;

            if (img == null)
                return;

            if (selectedModel.TransparentBitmap == null)
                return;

            // Setting Value raises ScaleUpDown_ValueChanged during the assignment; the flag makes
            // that handler return early instead of resizing the image again.
            _updatingSize = true;
            // The displayed scale is the current width over the bitmap's width, e.g. a 300-wide
            // image of a 200-wide bitmap shows 1.5.
            scaleUpDown.Value = (decimal)(img.Width / selectedModel.TransparentBitmap.Width);
            _updatingSize = false;
        }

        private void InitializeImages()
        {
            Log.Information("[n] Initializing with {Count} images", GetImages().Count);

            // Only the tracking list is reset; existing canvas children and combo items remain,
            // and AddImageName will not list a name twice.
            canvasImages.Clear();
            foreach (var info in GetImages())
            {
                AddCanvasImage(info);
                AddImageName(info);
            }
        }

        private void AddImageName(TransparencyImageInfo? info)
        {
            if (info != null && !string.IsNullOrWhiteSpace(info.Name) && !imageNameCombo.Items.Contains(info.Name))
                imageNameCombo.Items.Add(info.Name);
        }

        private void AddCanvasImage(TransparencyImageInfo info)
        {
            // UniformToFill fills the explicit Width and Height set below while keeping the
            // bitmap's aspect ratio, cropping where the box's aspect differs.
            var canvasImage = new Image
            {
                Source = info.TransparentBitmap,
                Stretch = Stretch.UniformToFill
            };

            // Without explicit coordinates Canvas.GetLeft and GetTop return NaN, and the drag
            // code's NaN plus delta would stay NaN, so every image starts at 0,0.
            Canvas.SetLeft(canvasImage, 0);
            Canvas.SetTop(canvasImage, 0);

            // Set fallback Width/Height if needed
            if (info?.TransparentBitmap != null)
            {
                // An explicit size is needed because UpdateScaleBox divides img.Width by the
                // bitmap width and ApplyScale writes Width and Height. The original bitmap is used
                // only when there is no transparent one.
                SetFallbackSize(canvasImage, info.TransparentBitmap);
            }
            else if (info?.OriginalBitmap != null)
            {
                SetFallbackSize(canvasImage, info.OriginalBitmap);
            }

            imageCanvas.Children.Add(canvasImage);
            canvasImage.MouseDown += Image_MouseDown;
            canvasImage.MouseMove += Image_MouseMove;
            canvasImage.MouseUp += Image_MouseUp;

            canvasImages.Add((canvasImage, info.Name));
        }

        private static void SetFallbackSize(Image image, BitmapImage? bmp)
        {
            if (bmp != null)
            {
                // NaN is the WPF default for an unset Width or Height, so only sizes that are
                // still unset are filled in.
                if (double.IsNaN(image.Width)) image.Width = bmp.Width;
                if (double.IsNaN(image.Height)) image.Height = bmp.Height;
            }
        }

        // Allow MainWindow to add a new image
        internal void AddImage(TransparencyImageInfo info)
        {
            Log.Information("[n] Adding new transparency image to CookieControl: {Name}", info?.Name);
            // Model, canvas image and combo entry are added in that order. The new image is the
            // last canvas child, so it paints above the others.
            _imageInfos.Add(info);
            AddCanvasImage(info);
            AddImageName(info);
        }

        internal void RemoveImage(TransparencyImageInfo info)
        {
            try
            {
                // With a duplicate name, only the first canvas image with that name is found and
                // removed.
                var pair = canvasImages.FirstOrDefault(x => x.Name == info.Name);
                if (pair.Image != null)
                {
                    pair.Image.MouseDown -= Image_MouseDown;
                    pair.Image.MouseMove -= Image_MouseMove;
                    pair.Image.MouseUp -= Image_MouseUp;
                }
                // The canvas image, the tracking pair, the combo name and the model are removed in
                // that order, after the mouse handlers are detached.
                imageCanvas.Children.Remove(pair.Image);
                canvasImages.Remove(pair);
                imageNameCombo.Items.Remove(info.Name);

                _imageInfos.Remove(info);

                // Null out references so no memory leak
                info.ImageControl = null;
                // These writes change the caller's own info object, so any other holder of it sees
                // its bitmaps, panel, tab and colour list gone afterwards.
                info.TransparentBitmap = null;
                info.OriginalBitmap = null;
                info.ColorPanel = null;
                info.TabItem = null;
                info.TransparentColors?.Clear();
                info.TransparentColors = null;

                Log.Information("[CookieControl] Removed transparency image: {Name}", info?.Name);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown; steps that finished before the exception
                // stay done.
                Log.Error(ex, "[CookieControl] Failed to remove image: {Name}", info?.Name);
            }
        }

        // Get the image currently selected in the ComboBox
        private Image? GetSelectedImage()
        {
            if (imageNameCombo.SelectedItem is string selectedName)
            {
                return canvasImages.FirstOrDefault(x => x.Name == selectedName).Image;
            }
            return null;
        }

        // Bring the selected image to the front of the canvas
        private void BringSelectedImageToFront()
        {
            var img = GetSelectedImage();
            if (img != null) BringToFront(img);
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var selectedImage = sender as Image;
                if (selectedImage != null)
                {
                    var pos = e.GetPosition(imageCanvas);

                    // Presses within the edge zone are dropped before any selection check, so the
                    // scrollbars can still be used over an image.
                    if (IsInScrollbarZone(pos))
                    {
                        Log.Debug("[n] Drag ignored (bottom-left corner zone)");
                        return;
                    }

                    var selected = GetSelectedImage();

                    // Only the image chosen in the combo box can be dragged; pressing another
                    // image neither selects nor moves it.
                    if (selected != null && selected == selectedImage)
                    {
                        isDragging = true;
                        dragStartPoint = pos;

                        // Store which image is dragging
                        dragImage = selectedImage;

                        isXAxisLocked = horizontalLockToggle.IsChecked == true;
                        isYAxisLocked = verticalLockToggle.IsChecked == true;

                        // Capture keeps move and up events going to this image even when the
                        // pointer leaves it, so Image_MouseUp always ends the drag.
                        selectedImage.CaptureMouse();
                        // If both locks were somehow checked, the X lock is reported and, in
                        // Image_MouseMove, also wins.
                        var lockInfo = isXAxisLocked ? "X-axis locked" : isYAxisLocked ? "Y-axis locked" : "";
                        Log.Debug("[n] Began dragging: {Name} {Lock}", canvasImages.FirstOrDefault(x => x.Image == selectedImage).Name, lockInfo);
                    }
                }
            }
        }

        private void BringToFront(Image img)
        {
            if (img != null)
            {
                // A Canvas paints children in collection order, so removing and re-adding the
                // image moves it to the end and draws it on top.
                imageCanvas.Children.Remove(img);
                imageCanvas.Children.Add(img);
            }
        }

        // Dragging the image
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && dragImage != null)
            {
                var currentPos = e.GetPosition(imageCanvas);
                double deltaX = currentPos.X - dragStartPoint.X;
                double deltaY = currentPos.Y - dragStartPoint.Y;

                // With X locked, a move from (50,50) to (53,48) gives (3,0), so the image moves
                // horizontally only; with Y locked it gives (0,-2).
                if (isXAxisLocked) deltaY = 0;
                else if (isYAxisLocked) deltaX = 0;

                double newLeft = Canvas.GetLeft(dragImage) + deltaX;
                double newTop = Canvas.GetTop(dragImage) + deltaY;

                SetImagePosition(dragImage, newLeft, newTop);

                // Keep boxes in sync
                UpdatePositionBoxes();

                // The base moves to the current point, so the next delta is measured from here and
                // steps do not add up twice.
                dragStartPoint = currentPos;
            }
        }

        private static void SetImagePosition(Image img, double x, double y)
        {
            Canvas.SetLeft(img, x);
            Canvas.SetTop(img, y);
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging && dragImage != null)
            {
                // Locks are cleared here so the next drag reads the toggles afresh.
                isDragging = false;
                isXAxisLocked = false;
                isYAxisLocked = false;
                dragImage.ReleaseMouseCapture();
                dragImage = null;
                Log.Debug("[n] Finished dragging.");
            }
        }

        private void ApplyScale(double scale)
        {
            if (imageNameCombo.SelectedItem is not string selected) return;

            var selectedModel = GetImages().FirstOrDefault(x => x.Name == selected);

            if (selectedModel?.TransparentBitmap != null)
            {
                var img = canvasImages.FirstOrDefault(x => x.Name == selected).Image;
                if (img != null)
                {
                    // Scale using transparentBitmap's real size
                    // as we assume 'scale' is relative to that base dimension.
                    img.Width = selectedModel.TransparentBitmap.Width * scale;
                    // Height uses the same factor, so the bitmap's aspect ratio is kept, e.g. 0.5
                    // on a 400×300 bitmap gives 200×150.
                    img.Height = selectedModel.TransparentBitmap.Height * scale;

                    // Writes the applied scale back to the box under the same guard as
                    // UpdateScaleBox, so the handler does not apply it a second time.
                    _updatingSize = true;
                    scaleUpDown.Value = (decimal)scale;
                    _updatingSize = false;
                }
            }
        }

        internal void RefreshCanvasOrder()
        {
            // The children are copied before Clear empties the collection, re-added in their
            // previous order, and then the selected image is moved to the top.
            var children = imageCanvas.Children.OfType<UIElement>().ToList();
            imageCanvas.Children.Clear();
            foreach (var child in children)
            {
                imageCanvas.Children.Add(child);
            }
            BringSelectedImageToFront();
        }

        internal void SetImageBitmap(TransparencyImageInfo info, BitmapImage newBitmap)
        {
            Log.Information("[n] Replacing image for '{Name}'", info?.Name);

            var canvasImage = canvasImages.
                FirstOrDefault(t => t.Name == info.Name).Image;

            // Preserve existing Width/Height if valid
            if (canvasImage != null && info?.TransparentBitmap != null)
            {
                // Any unset size is filled from the old bitmap before the source changes, so the
                // image keeps the old dimensions. If the old bitmap was 200 wide and the new one
                // is 400, the scale box later shows 0.5.
                if (double.IsNaN(canvasImage.Width))
                    canvasImage.Width = info.TransparentBitmap.Width;
                if (double.IsNaN(canvasImage.Height))
                    canvasImage.Height = info.TransparentBitmap.Height;
            }

            if (canvasImage != null)
            {
                // Set the new source
                canvasImage.Source = newBitmap;
                info.TransparentBitmap = newBitmap;
            }
            else
            {
                // No existing image => assign to info, create a new canvasImage
                info.TransparentBitmap = newBitmap;
                // No canvas image has this name, so a new one is made and sized from the new
                // bitmap through AddCanvasImage.
                AddCanvasImage(info);
            }
            BringSelectedImageToFront();
        }

        internal void ClearImages()
        {
            Log.Information("[n] Removing all transparency images from CookieControl");
            // RemoveImage removes from _imageInfos, and changing a List during foreach throws, so
            // the loop runs over a copy.
            foreach (var info in _imageInfos.ToList())
            {
                RemoveImage(info);
            }
            // Clears any model whose RemoveImage call failed and was only logged, and any combo
            // entries left behind.
            _imageInfos.Clear();
            imageNameCombo.Items.Clear();
        }

        public void Dispose()
        {
            // The disposed flag makes a second Dispose call do nothing.
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        private void ReleaseResources(bool disposing)
        {
            if (!disposed && disposing)
            {
                Log.Information("[CookieControl] Disposing user control.");

                // Handlers are detached from every tracked image here; ClearImages then detaches
                // them again per image, which has no further effect.
                foreach (var image in canvasImages.Select(n => n.Image))
                {
                    image.MouseDown -= Image_MouseDown;
                    image.MouseMove -= Image_MouseMove;
                    image.MouseUp -= Image_MouseUp;
                }

                ClearImages();

                // Clear UI references
                imageCanvas.Children.Clear();
                imageNameCombo.Items.Clear();

                // Reset other state
                isDragging = false;
                dragImage = null;

                disposed = true;
            }
        }

        ~TransparencyImageEditor()
        {
            // With disposing false the release method does nothing, so only Dispose clears the
            // canvas and lists.
            ReleaseResources(false);
        }

        private void ScaleUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> routedPropertyChangedEventArgs)
        {
            // Skips writes made by UpdateScaleBox or ApplyScale themselves.
            if (_updatingSize)
                return;

            double newScale = Convert.ToDouble(routedPropertyChangedEventArgs.NewValue);
            ApplyScale(newScale);
            Log.Debug("[n] SizePercentBox changed => new scale = {scale}", newScale);
        }

        private void LeftUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> routedPropertyChangedEventArgs)
        {
            double newX = Convert.ToDouble(routedPropertyChangedEventArgs.NewValue);

            var selectedImage = GetSelectedImage();
            // Only the left coordinate changes; the image keeps its current top.
            if (selectedImage != null && !double.IsNaN(newX))
            {
                double currY = selectedImage != null ? Canvas.GetTop(selectedImage) : 0.0;
                SetImagePosition(selectedImage, newX, currY);
                Log.Debug("[n] X changed => newX = {x}", newX);
            }
        }

        private void TopUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> routedPropertyChangedEventArgs)
        {
            double newY = Convert.ToDouble(routedPropertyChangedEventArgs.NewValue);

            var selectedImage = GetSelectedImage();
            if (selectedImage != null && !double.IsNaN(newY))
            {
                // Only the top coordinate changes; the image keeps its current left.
                double currX = selectedImage != null ? Canvas.GetLeft(selectedImage) : 0.0;
                SetImagePosition(selectedImage, currX, newY);
                Log.Debug("[n] Y changed => newY = {y}", newY);
            }
        }

        // Ignores the edge area so we don't block the scrollbar at bottom/left.
        private bool IsInScrollbarZone(Point pos)
        {
            // If near left edge
            if (pos.X <= 10)
                return true;

            // If near bottom edge
            if (pos.Y >= imageCanvas.ActualHeight - 10)
                return true;

            // On a canvas with ActualHeight 500, presses at (5,200) or (200,495) fall in the zone,
            // while (200,200) does not.
            return false;
        }

        private void XAxisCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // The two locks are kept mutually exclusive; unchecking the other toggle raises its
            // Unchecked handler, which only logs.
            if (verticalLockToggle.IsChecked == true) verticalLockToggle.IsChecked = false;
            Log.Debug("[CookieControl] X-axis locked.");
        }

        private void XAxisCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            Log.Debug("[n] X-axis unlocked.");
        }

        private void YAxisCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Mirrors XAxisCheckbox_Checked, so turning on the Y lock turns off the X lock.
            if (horizontalLockToggle.IsChecked == true)
                horizontalLockToggle.IsChecked = false;
            Log.Debug("[n] Y-axis locked.");
        }

        private void YAxisCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            Log.Debug("[n] Y-axis unlocked.");
        }
    }
}
