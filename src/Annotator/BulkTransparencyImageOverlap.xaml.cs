/*
 * Shows a set of transparency images stacked on a Canvas and lets the user pick one by name in a
 * combo box, bring it to the front, drag it with the left mouse button, and set its position and
 * scale through numeric boxes. Each info is kept in a list, and each drawn Image is paired with
 * the name it had when drawn, while the info holds a reference to its own Image. The selected
 * image is found by that name; removal and bitmap updates find it by reference. Selecting a name
 * brings its image to the front and refreshes the scale and position boxes from it. Callers add
 * images with AddImage or SetImageSource and take them away with RemoveImage, RemoveAllImages or
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using ScopemateShared.Models;
using Xceed.Wpf.Toolkit;

namespace Annotator
{
    /// <summary>
    /// Interaction logic for BulkTransparencyImageOverlap.xaml
    /// </summary>
    internal sealed partial class BulkTransparencyImageOverlap : UserControl, IDisposable
    {
        #region Fields
        /// <summary>
        /// Set once Dispose(true) has run, so a second call does nothing.
        /// </summary>
        private bool _disposedValue;
        /// <summary>
        /// True from a left press on the selected image until the mouse is released; the move
        /// handler only pans while it is set.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Canvas point of the last press or move. Each move pans by the distance from this point,
        /// then stores the new point.
        /// </summary>
        private Point _clickPosition;
        private Image _draggedImage;
        // Set while the position boxes are written from the image, so their handlers leave the
        // image where it is.
        private bool _updatingPositionBoxes;
        /// <summary>
        /// Tuple is Image and Image name; if user renames the image in source, we still
        /// should see the image in this view.
        /// </summary>
        private List<(Image Image, string ImageName)> _transparencyImages = new List<(Image, string)>();
        /// <summary>
        /// Owns the loaded infos; GetLoadedInfos hands out a read-only view of it.
        /// </summary>
        private readonly List<TransparencyImageInfo> _transparencyImageInfos = new List<TransparencyImageInfo>();
        #endregion

        #region Constructors
        internal BulkTransparencyImageOverlap()
        {
            this.InitializeComponent();
            // The info list is freshly created and empty here, so this draws nothing at
            // construction; images arrive later through AddImage or SetImageSource.
            InitializeTransparencyImages();
            UpdateTransparencyImagesVisibility();
        }
        #endregion

        #region Properties
        // Read-only view of the loaded image infos
        internal ReadOnlyCollection<TransparencyImageInfo> GetLoadedInfos() => _transparencyImageInfos.AsReadOnly();
        #endregion

        #region Events
        // Event Handlers
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item is null when the combo box is cleared or nothing is chosen, and then
            // nothing is refreshed.
            var selectedName = nameSelector.SelectedItem as string;
            if(selectedName is not null)
            {
                Log.Debug(@"[TransparencyImageView][ComboBox_SelectionChanged]Selected ComboBox = {name}", selectedName);
                UpdateTransparencyImagesVisibility();
                UpdateScaleBoxValue();
                UpdateNumberBoxValues();
            }
        }
        /// <summary>
        /// Writes the selected image's Canvas.Left and Top into the position boxes, so they follow
        /// drags and selection changes.
        /// </summary>
        private void UpdateNumberBoxValues()
        {
            var selectedName = nameSelector.SelectedItem as string;
            if (selectedName == null) return;

            // The info is matched to the selected Image by reference, so an info whose image was
            // replaced or removed is not found and the boxes stay as they are.
            var infoToEdit = GetLoadedInfos()
                .FirstOrDefault(x => x.ImageControl == GetSelectedImage());

            if (infoToEdit == null) return;

            var imageFound = _transparencyImages
                .FirstOrDefault(x => x.ImageName == selectedName);

            if (imageFound.Image is not null && infoToEdit.TransparentBitmap is not null)
            {
                _updatingPositionBoxes = true;
                // The "0" format rounds to a whole number, so a left edge at 12.6 shows as "13".
                leftUpDown.Text = Canvas.GetLeft(imageFound.Image).ToString("0");
                topUpDown.Text = Canvas.GetTop(imageFound.Image).ToString("0");
                _updatingPositionBoxes = false;
            }
        }
        /// <summary>
        /// Shows the selected image's current scale. It needs both the selected Image and its
        /// info's transparent bitmap, or the box is left unchanged.
        /// </summary>
        private void UpdateScaleBoxValue()
        {
            var selectedName = nameSelector.SelectedItem as string;
            if (selectedName == null) return;
            var infoToEdit = GetLoadedInfos()
                .FirstOrDefault(x => x.ImageControl == GetSelectedImage());

            if (infoToEdit == null) return;

            var imageFound = _transparencyImages
                .FirstOrDefault(x => x.ImageName == selectedName);

            if (imageFound.Image is not null && infoToEdit.TransparentBitmap is not null)
            {
                // This is the shown width over the bitmap width. For example, an image 400 wide
                // over a 200-wide bitmap shows "2", and 300 over 200 shows "1.5".
                scaleUpDown.Text = (imageFound.Image.Width / infoToEdit.TransparentBitmap.Width).ToString();
            }
        }
        /// <summary>
        /// Clears the name-to-image pairs, then draws each loaded info and lists its name.
        /// </summary>
        private void InitializeTransparencyImages()
        {
            Log.Information(@"[TransparencyImageView][InitializeTransparencyImages]Initialize {countImages} transparency images | Redrawing transparency images", GetLoadedInfos().Count);
            _transparencyImages.Clear();
            foreach (var transparencyImageInfo in GetLoadedInfos())
            {
                DrawTransparentImage(transparencyImageInfo);
                AddToComboBox(transparencyImageInfo);
            }
        }

        /// <summary>
        /// Lists a name once, skipping null or blank names. Two infos with the same name therefore
        /// share one entry, and choosing it selects the first image drawn under it.
        /// </summary>
        private void AddToComboBox(TransparencyImageInfo transparencyImageInfo)
        {
            if (transparencyImageInfo != null && !string.IsNullOrWhiteSpace(transparencyImageInfo.Name))
            {
                if (!nameSelector.Items.Contains(transparencyImageInfo.Name))
                {
                    nameSelector.Items.Add(transparencyImageInfo.Name);
                }
            }
        }


        /// <summary>
        /// Creates the Image control for an info, puts it at the canvas origin, sizes it from its
        /// bitmap, and wires the pan handlers.
        /// </summary>
        private void DrawTransparentImage(TransparencyImageInfo transparencyImageInfo)
        {
            Image newImage = new Image
            {
                Source = transparencyImageInfo.TransparentBitmap,
                Stretch = Stretch.UniformToFill
            };
            // Canvas.Left and Top start as NaN when unset; giving them 0 lets the drag code add
            // offsets to real numbers.
            Canvas.SetLeft(newImage, 0);
            Canvas.SetTop(newImage, 0);
            // The transparent bitmap sets the size when present; otherwise the original bitmap
            // does. With neither, the size stays unset.
            if(transparencyImageInfo?.TransparentBitmap is not null)
            {
                SetImageSizeFromBitmap(newImage, transparencyImageInfo.TransparentBitmap);
            }
            else if (transparencyImageInfo?.OriginalBitmap is not null)
            {
                SetImageSizeFromBitmap(newImage, transparencyImageInfo.OriginalBitmap);
            }
            // Added as the last child, so a new image is drawn above the earlier ones.
            imageCanvas.Children.Add(newImage);

            // Attach event handlers for panning
            newImage.MouseDown += MasterImage_MouseDown;
            newImage.MouseMove += MasterImage_MouseMove;
            newImage.MouseUp += MasterImage_MouseUp;

            // The image is keyed by the name it had at draw time, which the combo box lists. The
            // info keeps its own image, so removing or updating it finds that image by reference.
            _transparencyImages.Add(new(newImage, transparencyImageInfo.Name));
            transparencyImageInfo.ImageControl = newImage;
        }

        /// <summary>
        /// Only fills a size that is still unset (NaN), so a width or height already given, for
        /// example by scaling, is kept.
        /// </summary>
        private static void SetImageSizeFromBitmap(Image image, BitmapImage bitmap)
        {
            if (bitmap != null)
            {
                if (double.IsNaN(image.Width))
                {
                    image.Width = bitmap.Width;
                }
                if (double.IsNaN(image.Height))
                {
                    image.Height = bitmap.Height;
                }
            }
        }

        /// <summary>
        /// The info is stored before drawing so lookups through GetLoadedInfos can find it, and
        /// drawing sets its ImageControl, which later removal and updates match on.
        /// </summary>
        internal void AddImage(TransparencyImageInfo transparencyImageInfo)
        {
            Log.Information(@"[TransparencyImageView][AddImage]Transparency image added = {name}",
                transparencyImageInfo?.Name);
            _transparencyImageInfos.Add(transparencyImageInfo);
            DrawTransparentImage(transparencyImageInfo);
            AddToComboBox(transparencyImageInfo);
        }
        /// <summary>
        /// Takes one info out of the canvas, the pairs list, the combo box and the info list, then
        /// clears the info's references. Any exception is logged and not rethrown.
        /// </summary>
        internal void RemoveImage(TransparencyImageInfo transparencyImageInfo)
        {
            try
            {
                // Find the image and its name tuple
                var imageTuple = _transparencyImages.FirstOrDefault(tuple => tuple.Image == transparencyImageInfo.ImageControl);
                
                // Clean up the image control
                if (imageTuple.Image != null)
                {
                    // Remove event handlers
                    imageTuple.Image.MouseDown -= MasterImage_MouseDown;
                    imageTuple.Image.MouseMove -= MasterImage_MouseMove;
                    imageTuple.Image.MouseUp -= MasterImage_MouseUp;
                }
        
                // Remove from canvas
                imageCanvas.Children.Remove(imageTuple.Image);
                
                // Remove from our collections
                _transparencyImages.Remove(imageTuple);
                // The name leaves the combo box once no other image is listed under it.
                if (imageTuple.Image != null && !_transparencyImages.Any(tuple => tuple.ImageName == imageTuple.ImageName))
                {
                    nameSelector.Items.Remove(imageTuple.ImageName);
                }
                // Removal is by reference, so an info not in the list leaves it unchanged.
                _transparencyImageInfos.Remove(transparencyImageInfo);
                
                // Clean up resources
                transparencyImageInfo.ImageControl = null;
                transparencyImageInfo.TransparentBitmap = null;
                transparencyImageInfo.OriginalBitmap = null;
                transparencyImageInfo.ColorPanel = null;
                transparencyImageInfo.TabItem = null;
                transparencyImageInfo.TransparentColors?.Clear();
                transparencyImageInfo.TransparentColors = null;
                
                Log.Information(@"[TransparencyImageView][RemoveImage] Successfully removed image: {name}",
                    transparencyImageInfo?.Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex,@"[TransparencyImageView][RemoveImage] Error removing image: {name}",
                    transparencyImageInfo?.Name);
            }
        }
        /// <summary>
        /// When no name matches, FirstOrDefault returns a default tuple whose Image is null, so
        /// this returns null rather than throwing.
        /// </summary>
        private Image GetSelectedImage()
        {
            if (nameSelector.SelectedItem is string selectedName)
            {
                return _transparencyImages.FirstOrDefault(imageInfo => imageInfo.ImageName == selectedName).Image;
            }
            return null;
        }
        /// <summary>
        /// Raises the selected image above the others; with nothing selected the stacking order is
        /// left alone.
        /// </summary>
        private void UpdateTransparencyImagesVisibility()
        {
            var uiElement = GetSelectedImage();
            if (uiElement is not null)
            {
                PutInFront(uiElement);
            }
        }

        /// <summary>
        /// Begins a drag only when the left button is pressed on the image that is currently
        /// selected; clicks on other images do nothing.
        /// </summary>
        private void MasterImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var clickedImage = sender as Image;
                if (clickedImage is not null)
                {
                    var selectedImage = GetSelectedImage();

                    if (selectedImage is not null && selectedImage == clickedImage)
                    {
                        _isDragging = true;
                        _clickPosition = e.GetPosition(imageCanvas);
                        _draggedImage = clickedImage;
                        // Capturing the mouse keeps move and up events coming to this image even
                        // when the pointer leaves it, so the drag can end cleanly.
                        clickedImage.CaptureMouse();

                        Log.Debug(@"[TransparencyImageView][MasterImage_MouseDown]Mouse clicked on {name}",
                            _transparencyImages.FirstOrDefault(x => x.Image == clickedImage).ImageName);
                    }
                }
            }
        }

        /// <summary>
        /// Removing and adding the element again makes it the last child, which a Canvas draws on
        /// top.
        /// </summary>
        private void PutInFront(Image itemToMove)
        {
            if (itemToMove is not null)
            {
                // Remove and re-add the image to bring it to the front
                imageCanvas.Children.Remove(itemToMove);
                imageCanvas.Children.Add(itemToMove);
            }
        }
        /// <summary>
        /// Pans by the step since the last event. For example, a press at (50, 40) and a move to
        /// (60, 45) add 10 to Left and 5 to Top.
        /// </summary>
        private void MasterImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _draggedImage is not null)
            {
                Point currentPosition = e.GetPosition(imageCanvas);
                double offsetX = currentPosition.X - _clickPosition.X;
                double offsetY = currentPosition.Y - _clickPosition.Y;

                double newLeft = Canvas.GetLeft(_draggedImage) + offsetX;
                double newTop = Canvas.GetTop(_draggedImage) + offsetY;
                MoveImage(_draggedImage, newLeft, newTop);

                // Refreshes the position boxes; their change handlers see the guard flag and do
                // not move the image again.
                UpdateNumberBoxValues();

                // Storing the current point makes the next step relative to this one rather than
                // to the first press.
                _clickPosition = currentPosition;
            }
        }

        private static void MoveImage(Image image, double newLeft, double newTop)
        {
            Canvas.SetLeft(image, newLeft);
            Canvas.SetTop(image, newTop);
        }

        /// <summary>
        /// Ends the drag and releases capture; a release without a drag in progress is ignored.
        /// </summary>
        private void MasterImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging && _draggedImage is not null)
            {
                _isDragging = false;
                _draggedImage.ReleaseMouseCapture();
                _draggedImage = null;
                Log.Debug(@"[TransparencyImageView][MasterImage_MouseUp]Mouse released");
            }
        }
        /// <summary>
        /// Sizes the selected image as the transparent bitmap's size times the scale. A 200 by 100
        /// bitmap at scale 1.5 becomes 300 by 150. Without a selection, an info or its transparent
        /// bitmap, nothing changes.
        /// </summary>
        private void SetScale(double newScale)
        {
            var selectedName = nameSelector.SelectedItem as string;
            if (selectedName != null)
            {
                var infoToEdit = GetLoadedInfos()
                    .FirstOrDefault(x => x.ImageControl == GetSelectedImage());
                if (infoToEdit?.TransparentBitmap is not null)
                {
                    var imageFound = _transparencyImages
                        .FirstOrDefault(x => x.ImageName == selectedName).Image;
                    if(imageFound is not null)
                    {
                        imageFound.Width = infoToEdit.TransparentBitmap.Width * newScale;
                        imageFound.Height = infoToEdit.TransparentBitmap.Height * newScale;
                        scaleUpDown.Text = newScale.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Takes every child off the canvas and adds them back in the same order, then brings the
        /// selected image to the front.
        /// </summary>
        internal void RefreshCanvasOrder()
        {
            var images = imageCanvas.Children.OfType<UIElement>().ToList();

            imageCanvas.Children.Clear();
            foreach (var image in images)
            {
                imageCanvas.Children.Add(image);
            }

            UpdateTransparencyImagesVisibility();
        }
        /// <summary>
        /// Puts a new bitmap into an info's Image. When the info has no Image in this view, it
        /// stores the bitmap on the info and adds it as a new image.
        /// </summary>
        internal void SetImageSource(TransparencyImageInfo transparencyImageInfo, BitmapImage bitmapImage)
        {
            Log.Information(@"[TransparencyImageView][OnTransparencyBitmapUpdate] Updating bitmap for image {name}",
                transparencyImageInfo?.Name);
            var imageFound = _transparencyImages
                .FirstOrDefault(x => x.Image == transparencyImageInfo.ImageControl).Image;
            if(imageFound is not null && transparencyImageInfo?.TransparentBitmap is not null)
            {
                // An unset size is filled from the info's transparent bitmap as it was before this
                // call, so the new bitmap takes over that size.
                if (double.IsNaN(imageFound.Width))
                {
                    imageFound.Width = transparencyImageInfo.TransparentBitmap.Width;
                }
                if (double.IsNaN(imageFound.Height))
                {
                    imageFound.Height = transparencyImageInfo.TransparentBitmap.Height;
                }
            }
            if (imageFound is not null)
            {
                // Only the control's source changes here; the info's TransparentBitmap is left as
                // it was.
                imageFound.Source = bitmapImage;
            }
            else
            {
                // no found image, lets make one and list it like an added image
                transparencyImageInfo.TransparentBitmap = bitmapImage;
                AddImage(transparencyImageInfo);
            }
            UpdateTransparencyImagesVisibility();
        }

        /// <summary>
        /// Removes each info, then empties the info list and the combo box.
        /// </summary>
        internal void RemoveAllImages()
        {
            Log.Information(@"[TransparencyImageView][RemoveAllImages] Removing all transparency users images");
            // A copy is walked because RemoveImage takes items out of the list during the loop.
            foreach (var transparencyInfo in _transparencyImageInfos.ToList())
            {
                RemoveImage(transparencyInfo);
            }
            _transparencyImageInfos.Clear();
            nameSelector.Items.Clear();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Does its work only when called from Dispose(); the finalizer passes false, so it does
        /// nothing there.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposedValue && disposing)
            {
                Log.Information(@"[TransparencyImageView][Dispose] Dispose");
                // The images are copied first because RemoveAllImages changes the pairs list while
                // this runs.
                var transparencyImages = _transparencyImages.Select(x => x.Image).ToList();

                foreach (var image in transparencyImages)
                {
                    image.MouseDown -= MasterImage_MouseDown;
                    image.MouseMove -= MasterImage_MouseMove;
                    image.MouseUp -= MasterImage_MouseUp;
                }
                // RemoveAllImages unsubscribes the handlers again; removing a handler that is not
                // attached has no effect.
                RemoveAllImages();
                imageCanvas.Children.Clear();
                nameSelector.Items.Clear();

                _isDragging = false;
                _draggedImage = null;
                _disposedValue = true;
            }
        }
        ~BulkTransparencyImageOverlap()
        {
            Dispose(false);
        }

        /// <summary>
        /// Turns the box value into a double and applies it as the scale of the selected image.
        /// </summary>
        private void ScaleNumberBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var value = Convert.ToDouble(e.NewValue);
            SetScale(value);
            Log.Debug(@"[TransparencyImageView][ScaleChanged] Scale = {value}",
                value);
        }

        /// <summary>
        /// Moves the selected image to the new Top and keeps its Left. NaN values and changes
        /// written by UpdateNumberBoxValues are ignored.
        /// </summary>
        private void PositionYNumberBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var value = Convert.ToDouble(e.NewValue);
            var imageFound = GetSelectedImage();
            if (imageFound != null && !double.IsNaN(value) && !_updatingPositionBoxes)
            {
                MoveImage(imageFound, imageFound != null ? Canvas.GetLeft(imageFound) : 0, value);
                Log.Debug(@"[TransparencyImageView][PositionYChanged] Position = {value}",
                    value);
            }
        }

        /// <summary>
        /// Moves the selected image to the new Left and keeps its Top, under the same checks as the
        /// Top box.
        /// </summary>
        private void PositionXNumberBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var value = Convert.ToDouble(e.NewValue);
            var imageFound = GetSelectedImage();
            if (imageFound != null && !double.IsNaN(value) && !_updatingPositionBoxes)
            {
                MoveImage(imageFound, value, imageFound != null ? Canvas.GetTop(imageFound) : 0);
                Log.Debug(@"[TransparencyImageView][PositionXChanged] Position = {value}",
                    value);
            }
        }
        #endregion
    }
}
