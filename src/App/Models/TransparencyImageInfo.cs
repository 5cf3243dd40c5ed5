using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScopemateShared.Models
{
    /// <summary>
    /// One picture laid over the others in the transparency editor: its name and bitmaps, and the UI
    /// pieces that the editor drops when the picture is removed.
    /// </summary>
    internal sealed class TransparencyImageInfo
    {
        /// <summary>Name the editor lists and finds the picture by.</summary>
        public string Name { get; set; }

        /// <summary>The picture as it was opened.</summary>
        public BitmapImage OriginalBitmap { get; set; }

        /// <summary>The picture as drawn on the editor's canvas; its size is the base of the scale.</summary>
        public BitmapImage TransparentBitmap { get; set; }

        /// <summary>Image element showing the picture, cleared on removal.</summary>
        public Image ImageControl { get; set; }

        /// <summary>Panel of the picture's colour settings, cleared on removal.</summary>
        public Panel ColorPanel { get; set; }

        /// <summary>Tab of the picture, cleared on removal.</summary>
        public TabItem TabItem { get; set; }

        /// <summary>Colours made transparent in the picture, emptied on removal.</summary>
        public List<Color> TransparentColors { get; set; }
    }
}
