/*
 * Hosts a set of images on a canvas, lists their names in a combo box, and lets the user move,
 * scale and stack the image whose name is selected. Each image is added through
 * EmbedTransparencyImage, which records its info in a list, puts a draggable Image control on the
 * canvas and adds its name to the combo box. The name is the key that links a combo box entry to
 * its control and its info. Selecting a name brings that image to the front and loads its scale
 * and offsets into the up-down controls. Mouse handlers, up-down value handlers and lock toggles
 * then change that one image's size and Canvas position.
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
using ScopemateShared.Models;

namespace Scopemate
{
    internal sealed partial class UserControlCanvas : UserControl, IDisposable
    {
        #region Fields

        /// <summary>
        /// Drag state: set by Image_MouseDown, updated by Image_MouseMove, and cleared by
        /// Image_MouseUp.
        /// </summary>
        private bool isDisposed;
        private bool isDragging;
        /// <summary>
        /// Canvas-relative pointer position from the previous mouse event, so each move applies
        /// only the distance travelled since that event.
        /// </summary>
        private Point lastMousePosition;
        private Image draggedImage;

        /// <summary>
        /// Pairs each canvas Image with the name of its image info; lookups by name use
        /// FirstOrDefault, so the first pair with a given name wins.
        /// </summary>
        private List<(Image imageControl, string name)> imageControls =
            new List<(Image imageControl, string name)>();

        /// <summary>
        /// Info objects for every embedded image; handed out read-only by
        /// GetTransparencyImageInfos.
        /// </summary>
        private readonly List<TransparencyImageInfo> transparencyImages = new List<TransparencyImageInfo>();
        /// <summary>
        /// Set while code itself writes upDownScale.Value, so that UpDownScale_ValueChanged returns
        /// early and does not resize the image a second time.
        /// </summary>
        private bool suppressScaleChanged;
        /// <summary>
        /// Copies of the lock toggles taken when a drag starts, so changing a toggle mid-drag takes
        /// effect only on the next drag.
        /// </summary>
        private bool lockVertical;
        private bool lockHorizontal;

        #endregion


        #region Constructor

        internal UserControlCanvas()
        {
            // Creates the XAML-declared canvas, combo box and up-down controls, which every later
            // step uses.
            InitializeComponent();

            // Adds a control and a combo box entry for each info already in the list.
            InitializeCanvasWithAllTransparencyImages();
            RefreshInsertControlFromSelection();
        }

        #endregion


        #region Public methods

        internal ReadOnlyCollection<TransparencyImageInfo> GetTransparencyImageInfos()
        {
            return transparencyImages.AsReadOnly();
        }

        /// <summary>
        /// Runs only when the selected item is a string, and then raises the selected image, reads
        /// back its scale and reads back its offsets.
        /// </summary>
        private void ComboBoxImages_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
        {
            var selectedName = comboBoxImages.SelectedItem as string;

            if (selectedName != null)
            {
                Serilog.Log.Debug("SelectionChanged {colorName}", selectedName);

                RefreshInsertControlFromSelection();
                UpdateScaleControlBasedOnSelection();
                UpdatePositionControlsBasedOnSelection();
            }
        }

        /// <summary>
        /// Copies the selected image's Canvas.Left and Canvas.Top into the offset boxes, rounded by
        /// the "0" format, so a left of 12.6 shows as "13".
        /// </summary>
        private void UpdatePositionControlsBasedOnSelection()
        {
            var selectedName = comboBoxImages.SelectedItem as string;

            if (selectedName != null)
            {
                var TransInfo = GetTransparencyImageInfos()
                    .FirstOrDefault(t => t.Name == selectedName);
                if (TransInfo != null)
                {
                    // When no pair matches, FirstOrDefault yields a default tuple whose Item1 is
                    // null, which the next check handles.
                    var imageControl = imageControls.FirstOrDefault(x => x.Item2 == selectedName).Item1;
                    if (imageControl != null)
                    {
                        if (TransInfo.TransparentBitmap != null)
                        {
                            upDownOffsetX.Text = Canvas.GetLeft(imageControl).ToString("0");
                            upDownOffsetY.Text = Canvas.GetTop(imageControl).ToString("0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the current scale as the ratio of the control's width to the bitmap's width; a
        /// 200-pixel-wide bitmap shown 300 wide reads as 1.5.
        /// </summary>
        private void UpdateScaleControlBasedOnSelection()
        {
            var selectedName = comboBoxImages.SelectedItem as string;

            if (selectedName != null)
            {
                var TransInfo = GetTransparencyImageInfos()
                    .FirstOrDefault(t => t.Name == selectedName);
                if (TransInfo != null)
                {
                    var imageControl = imageControls.FirstOrDefault(x => x.Item2 == selectedName).Item1;
                    if (imageControl != null)
                    {
                        if (TransInfo.TransparentBitmap != null)
                        {
                            // Writing the value would otherwise reach UpDownScale_ValueChanged and
                            // resize the image from the rounded value just shown.
                            suppressScaleChanged = true;


                            upDownScale.Value = (decimal?)(imageControl.Width / TransInfo.TransparentBitmap.Width);

                            suppressScaleChanged = false;
                        }
                    }
                }
            }
        }




        /// <summary>
        /// Rebuilds the name-to-control pairs from scratch and adds a control and a name entry for
        /// every info in the list.
        /// </summary>
        private void InitializeCanvasWithAllTransparencyImages()
        {
            Serilog.Log.Information("InitializeCanvasWithAllTransparencyImages: {BitmapTransparencyCount} images",
                GetTransparencyImageInfos().Count);
            imageControls.Clear();

            foreach (var bitmapTransparencyInfo in GetTransparencyImageInfos())
            {
                AddBitmapTransparencyImageToCanvas(bitmapTransparencyInfo);
                AddBitmapTransparencyNameToCombobox(bitmapTransparencyInfo);
            }
        }

        /// <summary>
        /// Skips a null info, a blank name, and a name the combo box already holds, so each name
        /// appears at most once.
        /// </summary>
        private void AddBitmapTransparencyNameToCombobox(TransparencyImageInfo transparencyImageInfo)
        {
            if (transparencyImageInfo != null
                && !string.IsNullOrWhiteSpace(transparencyImageInfo.Name)
                && !comboBoxImages.Items.Contains(transparencyImageInfo.Name))
            {
                comboBoxImages.Items.Add(transparencyImageInfo.Name);
            }
        }

        /// <summary>
        /// Places a new Image at the canvas origin, gives it explicit pixel sizes, wires the drag
        /// handlers and records it under the info's name. The width is set explicitly because the
        /// scale readout and the scale setter both work from the control's Width.
        /// </summary>
        private void AddBitmapTransparencyImageToCanvas(TransparencyImageInfo transparencyImageInfo)
        {
            var image = new Image
            {
                Source = transparencyImageInfo.TransparentBitmap,
                Stretch = Stretch.UniformToFill
            };

            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);

            // Sizes from the transparent bitmap when there is one, otherwise from the original
            // bitmap; with neither, Width and Height stay NaN.
            if (transparencyImageInfo?.TransparentBitmap != null)
            {
                MaintainWidthHeightSizeForThisImageControl(image, transparencyImageInfo.TransparentBitmap);
            }
            else if (transparencyImageInfo?.OriginalBitmap != null)
            {
                MaintainWidthHeightSizeForThisImageControl(image, transparencyImageInfo.OriginalBitmap);
            }

            canvasImages.Children.Add(image);

            image.MouseDown += Image_MouseDown;
            image.MouseMove += Image_MouseMove;
            image.MouseUp += Image_MouseUp;
            imageControls.Add((image, transparencyImageInfo.Name));
        }

        /// <summary>
        /// Fills in only sizes that are still NaN (unset), so a size already given to the control
        /// is kept.
        /// </summary>
        private static void MaintainWidthHeightSizeForThisImageControl(Image image, BitmapImage sourceBitmap)
        {
            if (sourceBitmap != null)
            {
                if (double.IsNaN(image.Width))
                {
                    image.Width = sourceBitmap.Width;
                }

                if (double.IsNaN(image.Height))
                {
                    image.Height = sourceBitmap.Height;
                }
            }
        }

        /// <summary>
        /// Entry point for new images: the info goes into the list first, then gets its canvas
        /// control and its combo box name.
        /// </summary>
        internal void EmbedTransparencyImage(TransparencyImageInfo transparencyImageInfo)
        {
            Serilog.Log.Information("Embedding new image={ImageName} to canvas", transparencyImageInfo?.Name);

            transparencyImages.Add(transparencyImageInfo);
            AddBitmapTransparencyImageToCanvas(transparencyImageInfo);
            AddBitmapTransparencyNameToCombobox(transparencyImageInfo);
        }

        /// <summary>
        /// Detaches the named image's drag handlers, removes its control, pair, combo box name and
        /// list entry, then clears the references held by the info object. Any exception is logged
        /// and not rethrown.
        /// </summary>
        internal void RemoveTransparencyImage(TransparencyImageInfo transparencyImageInfo)
        {
            try
            {
                var kvp = imageControls.FirstOrDefault(x => x.Item2 == transparencyImageInfo.Name);
                // Unsubscribe mouse events
                if (kvp.Item1 != null)
                {
                    kvp.Item1.MouseDown -= Image_MouseDown;
                    kvp.Item1.MouseMove -= Image_MouseMove;
                    kvp.Item1.MouseUp -= Image_MouseUp;
                }

                // Remove from Canvas
                canvasImages.Children.Remove(kvp.Item1);

                // Remove from list
                imageControls.Remove(kvp);
                comboBoxImages.Items.Remove(transparencyImageInfo.Name);

                transparencyImages.Remove(transparencyImageInfo);

                transparencyImageInfo.ImageControl = null;
                transparencyImageInfo.TransparentBitmap = null;
                transparencyImageInfo.OriginalBitmap = null;
                transparencyImageInfo.ColorPanel = null;
                transparencyImageInfo.TabItem = null;
                transparencyImageInfo.TransparentColors?.Clear();
                transparencyImageInfo.TransparentColors = null;

                Serilog.Log.Information("Removed all controls associated with image={ImageName}", transparencyImageInfo?.Name);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while removing image control={ImageName}", transparencyImageInfo?.Name);
            }
        }

        /// <summary>
        /// Removes and re-adds every child in the same order, then raises the selected image to the
        /// front again.
        /// </summary>
        internal void RefreshCanvasChildren()
        {
            // The children are copied into a list first because the collection is cleared before
            // they are added back.
            var children = canvasImages.Children.OfType<UIElement>().ToList();
            canvasImages.Children.Clear();

            foreach (var child in children)
            {
                canvasImages.Children.Add(child);
            }

            RefreshInsertControlFromSelection();
        }

        /// <summary>
        /// Swaps in a new bitmap for a named image, or creates a canvas control for it when it has
        /// none yet, then raises the selected image.
        /// </summary>
        internal void ReplaceTransparencyImageBitmap(TransparencyImageInfo transparencyImageInfo, BitmapImage newBitmap)
        {
            Serilog.Log.Information("Replacing bitmap of image={ImageName} on canvas", transparencyImageInfo?.Name);

            var imageControl = imageControls.FirstOrDefault(x => x.Item2 == transparencyImageInfo.Name).Item1;

            // Any unset size is filled from the old bitmap before the swap, so the control keeps
            // its on-screen size with the new bitmap.
            if (imageControl != null && transparencyImageInfo?.TransparentBitmap != null)
            {
                if (double.IsNaN(imageControl.Width))
                {
                    imageControl.Width = transparencyImageInfo.TransparentBitmap.Width;
                }

                if (double.IsNaN(imageControl.Height))
                {
                    imageControl.Height = transparencyImageInfo.TransparentBitmap.Height;
                }
            }

            if (imageControl != null)
            {
                imageControl.Source = newBitmap;
                transparencyImageInfo.TransparentBitmap = newBitmap;
            }
            else
            {
                // With no control for this name, the new bitmap is stored first so the new control
                // takes its size from it.
                transparencyImageInfo.TransparentBitmap = newBitmap;
                AddBitmapTransparencyImageToCanvas(transparencyImageInfo);
            }

            RefreshInsertControlFromSelection();
        }

        /// <summary>
        /// Removes every image one at a time, then clears the list and the combo box.
        /// </summary>
        internal void RemoveAllTransparencyImages()
        {
            Serilog.Log.Information("Removing all images from canvas");

            // Iterates over a copy because RemoveTransparencyImage deletes from
            // transparencyImages, and changing a List while enumerating it throws.
            foreach (TransparencyImageInfo transparencyImageInfo in transparencyImages.ToList())
            {
                RemoveTransparencyImage(transparencyImageInfo);
            }
            transparencyImages.Clear();
            comboBoxImages.Items.Clear();
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Returns the control paired with the selected name, or null when nothing is selected or
        /// no control has that name.
        /// </summary>
        private Image GetSelectedImageControl()
        {
            var selectedName = comboBoxImages.SelectedItem as string;

            if (selectedName != null)
            {
                return imageControls.FirstOrDefault(x => x.Item2 == selectedName).Item1;
            }

            return null;
        }

        /// <summary>
        /// In a Canvas, among children with equal ZIndex, later ones draw over earlier ones, so
        /// moving the selected image to the end shows it on top.
        /// </summary>
        private void RefreshInsertControlFromSelection()
        {
            var imageControl = GetSelectedImageControl();

            if (imageControl != null)
            {
                BringImageControlToFront(imageControl);
            }
        }

        /// <summary>
        /// Starts a drag only for a left-button press on the image whose name is selected in the
        /// combo box; clicks on other images are ignored.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is Image image)
                {
                    Point mousePosition = e.GetPosition(canvasImages);

                    // Ignore clicks in the titled regions (left 10px strip and bottom 10px strip)
                    
                    if (IsMouseInsideTitledControlsRegion(mousePosition))
                    { 
                        Serilog.Log.Debug($"Drag ignored — click is inside the titled controls regsion");
                        return;
                    }
                    var selectedImage = GetSelectedImageControl();

                    if (selectedImage != null && selectedImage == image)
                    {
                        // Begin dragging
                        isDragging = true;
                        lastMousePosition = mousePosition;
                        draggedImage = image;

                        // GetValueOrDefault treats an indeterminate (null) toggle state as
                        // unchecked.
                        lockVertical = toggleLockVertical.IsChecked.GetValueOrDefault();
                        lockHorizontal = toggleLockHorizontal.IsChecked.GetValueOrDefault();

                        // Capturing the mouse keeps MouseMove and MouseUp coming to this image
                        // even when the pointer leaves its bounds.
                        image.CaptureMouse();

                        // Used only for the log: "vertical" wins when both locks are set, and the
                        // text is empty when neither is.
                        var direction = lockVertical
                            ? "vertical"
                            : lockHorizontal
                                ? "horizontal"
                                : string.Empty;
                        var colorName = imageControls.FirstOrDefault(x => x.Item1 == image).Item2;
                        Serilog.Log.Debug("Dragging started for {colorName} in {direction} direction", colorName,
                            direction);
                    }
                }
            }
        }

        /// <summary>
        /// Removing and re-adding puts the control last among the canvas children; a null control
        /// is skipped.
        /// </summary>
        private void BringImageControlToFront(Image imageControl)
        {
            if (imageControl != null)
            {
                canvasImages.Children.Remove(imageControl);
                canvasImages.Children.Add(imageControl);
            }
        }


        /// <summary>
        /// Moves the dragged image by the pointer's movement since the last event. From (50,40) to
        /// (60,35) the delta is (10,-5); with the vertical lock it becomes (10,0), so only
        /// Canvas.Left changes.
        /// </summary>
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && draggedImage != null)
            {
                Point mousePosition = e.GetPosition(canvasImages);

                var deltaX = mousePosition.X - lastMousePosition.X;
                var deltaY = mousePosition.Y - lastMousePosition.Y;

                if (lockVertical)
                    deltaY = 0;
                else if (lockHorizontal)
                    deltaX = 0;

                var newX = Canvas.GetLeft(draggedImage) + deltaX;
                var newY = Canvas.GetTop(draggedImage) + deltaY;

                SetPositionForThisUiElementInCanvas(draggedImage, newX, newY);
                // Keeps the offset boxes showing the image's position while it is being dragged.
                UpdatePositionControlsBasedOnSelection();
                // Each move measures from here, so movement does not add up twice.
                lastMousePosition = mousePosition;
            }
        }

        private static void SetPositionForThisUiElementInCanvas(UIElement selectedControl, double newX, double newY)
        {
            Canvas.SetLeft(selectedControl, newX);
            Canvas.SetTop(selectedControl, newY);
        }

        /// <summary>
        /// Ends a drag: clears the flags and lock copies, and releases the capture taken in
        /// Image_MouseDown.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging && draggedImage != null)
            {
                isDragging = false;
                lockVertical = false;
                lockHorizontal = false;
                draggedImage.ReleaseMouseCapture();
                draggedImage = null;
                Serilog.Log.Debug("Dragging ended");
            }
        }

        /// <summary>
        /// Sizes the selected image to its bitmap size times the value; a 200x100 bitmap at 0.5
        /// becomes 100x50. The scale box is then set to the same value without running the
        /// ValueChanged handler again.
        /// </summary>
        private void SetScaleForSelectedImage(double value)
        {
            var selectedName = comboBoxImages.SelectedItem as string;

            if (selectedName != null)
            {
                var TransInfo = GetTransparencyImageInfos()
                    .FirstOrDefault(t => t.Name == selectedName);
                if (TransInfo?.TransparentBitmap != null)
                {
                    var imageControl = imageControls.FirstOrDefault(x => x.Item2 == selectedName).Item1;
                    if (imageControl != null)
                    {
                        imageControl.Width = TransInfo.TransparentBitmap.Width * value;
                        imageControl.Height = TransInfo.TransparentBitmap.Height * value;

                        suppressScaleChanged = true;
                        upDownScale.Value = (decimal?)value;
                        suppressScaleChanged = false;
                    }
                }
            }
        }

        /// <summary>
        /// True within 10 pixels of the canvas's left edge or its bottom edge. With ActualHeight
        /// 400, a press at Y 392 is 8 pixels from the bottom and counts as inside.
        /// </summary>
        private bool IsMouseInsideTitledControlsRegion(Point mousePosition)
        {
            if (mousePosition.X <= 10)
                return true;
            if (canvasImages.ActualHeight - mousePosition.Y <= 10)
                return true;

            return false;
        }



        #endregion


        #region Cleanup

        /// <summary>
        /// Runs the managed cleanup once, and tells the garbage collector the finalizer is no
        /// longer needed.
        /// </summary>
        public void Dispose()
        {
            // Call the protected method with a true value.  
            Dispose(true);

            // This object will be cleaned up by the Dispose method.  
            // Therefore, you should call GC.SuppressFinalize to  
            // take this object off the finalization queue  
            // and prevent finalization code for this object  
            // from executing a second time.  
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Cleanup runs only when called with true and not yet disposed. It detaches the drag
        /// handlers, removes all images, clears the canvas and combo box, and resets the drag
        /// state.
        /// </summary>
        protected void Dispose(bool disposing)
        {

            // Check to see if Dispose has already been called.  
            if (!isDisposed && disposing)
            {
                if (disposing)
                {
                    Serilog.Log.Information("Disposing UserControlCanvas");

                    // The handlers are detached up front, before RemoveAllTransparencyImages
                    // removes the images from the canvas and the pairs list.
                    foreach (var imageControl in imageControls?.Select(x => x.imageControl) ?? Enumerable.Empty<Image>())
                    {
                        imageControl.MouseDown -= Image_MouseDown;
                        imageControl.MouseMove -= Image_MouseMove;
                        imageControl.MouseUp -= Image_MouseUp;
                    }

                    RemoveAllTransparencyImages();

                    canvasImages.Children.Clear();
                    comboBoxImages.Items.Clear();

                    isDragging = false;
                    draggedImage = null;
                }

                // Note disposing has been done.  
                isDisposed = true;
            }
        }

        /// <summary>
        /// Passes false, so Dispose(bool) skips all cleanup and touches no WPF objects from the
        /// finalizer thread.
        /// </summary>
        ~UserControlCanvas()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.  
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Applies a user-entered scale to the selected image unless the value was just written by
        /// code under suppressScaleChanged.
        /// </summary>
        private void UpDownScale_ValueChanged(
            object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (suppressScaleChanged)
                return;

            var newValue = Convert.ToDouble(e.NewValue);

            SetScaleForSelectedImage(newValue);
            Serilog.Log.Debug("Scale slider changed to {Value}", newValue);
        }

        /// <summary>
        /// Moves the selected image horizontally to the entered value and keeps its current top; a
        /// NaN value is ignored.
        /// </summary>
        private void UpDownOffsetX_ValueChanged(
            object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var newX = Convert.ToDouble(e.NewValue);

            var selectedControl = GetSelectedImageControl();
            if (selectedControl != null && !double.IsNaN(newX))
            {
                SetPositionForThisUiElementInCanvas(
                    selectedControl, newX,
                    selectedControl != null ? Canvas.GetTop(selectedControl) : 0.0);

                Serilog.Log.Debug("Horizontal offset changed to {Value}", newX);
            }
        }

        /// <summary>
        /// Moves the selected image vertically to the entered value and keeps its current left; a
        /// NaN value is ignored.
        /// </summary>
        private void UpDownOffsetY_ValueChanged(
            object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var newY = Convert.ToDouble(e.NewValue);

            var selectedControl = GetSelectedImageControl();
            if (selectedControl != null && !double.IsNaN(newY))
            {
                SetPositionForThisUiElementInCanvas(
                    selectedControl,
                    selectedControl != null ? Canvas.GetLeft(selectedControl) : 0.0,
                    newY);

                Serilog.Log.Debug("Vertical offset changed to {Value}", newY);
            }
        }

        // This method is called when one of the ToggleButtons is checked  
        void ToggleLockVertical_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking the horizontal lock keeps the two locks from being set at once.
            if (toggleLockHorizontal.IsChecked.GetValueOrDefault())
            {
                toggleLockHorizontal.IsChecked = false;
            }

            Serilog.Log.Debug("Checked Button");
        }

        /// <summary>
        /// Only logs the change.
        /// </summary>
        void ToggleLockVertical_Unchecked(object sender, RoutedEventArgs e)
        {
            Serilog.Log.Debug("Unchecked Button. Now dettaching.");
        }


        /// <summary>
        /// Clears the vertical lock, so at most one lock is checked at a time.
        /// </summary>
        void ToggleLockHorizontal_Checked(object sender, RoutedEventArgs e)
        {
            if (toggleLockVertical.IsChecked.GetValueOrDefault())
            {
                toggleLockVertical.IsChecked = false;
            }

            Serilog.Log.Debug("Checked Button");
        }

        /// <summary>
        /// Only logs the change.
        /// </summary>
        void ToggleLockHorizontal_Unchecked(object sender, RoutedEventArgs e)
        {
            Serilog.Log.Debug("unChecked Button");
        }
    }
}
