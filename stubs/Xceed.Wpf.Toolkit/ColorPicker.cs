// Stand-in for the Xceed.Wpf.Toolkit ColorPicker (not served here): a button showing the selected colour that opens
// a palette of the named WPF colours; choosing one sets SelectedColor and raises SelectedColorChanged.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>Drop-down colour picker.</summary>
    public class ColorPicker : ContentControl
    {
        /// <summary>The chosen colour.</summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        /// <summary>Raised with the old and new colour whenever SelectedColor changes.</summary>
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedColorChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        private readonly Border _swatch = new Border { Width = 24, Height = 14, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

        public ColorPicker()
        {
            var palette = new WrapPanel { Width = 8 * 20, Background = Brushes.White };
            var popup = new Popup { Child = new Border { Child = palette, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) }, StaysOpen = false };
            var toggle = new ToggleButton { Content = _swatch, Padding = new Thickness(2) };
            popup.PlacementTarget = toggle;
            toggle.Checked += (s, e) => popup.IsOpen = true;
            popup.Closed += (s, e) => toggle.IsChecked = false;
            // The palette holds only the opaque named WPF colours, with Distinct dropping names
            // that share a value; the toolkit's picker also offers standard and recent colour
            // lists and an advanced colour canvas, none of which exist here.
            foreach (var color in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
                         .Select(p => (Color)p.GetValue(null)).Where(c => c.A == 255).Distinct())
            {
                var cell = new Button { Width = 18, Height = 18, Margin = new Thickness(1), Background = new SolidColorBrush(color), ToolTip = color.ToString() };
                cell.Click += (s, e) => { SelectedColor = color; popup.IsOpen = false; };
                palette.Children.Add(cell);
            }
            var root = new Grid();
            root.Children.Add(toggle);
            root.Children.Add(popup);
            Content = root;
        }

        /// <summary>The chosen colour.</summary>
        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        /// <summary>Raised with the old and new colour whenever SelectedColor changes.</summary>
        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add => AddHandler(SelectedColorChangedEvent, value);
            remove => RemoveHandler(SelectedColorChangedEvent, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (ColorPicker)d;
            var color = (Color?)e.NewValue;
            self._swatch.Background = color.HasValue ? new SolidColorBrush(color.Value) : Brushes.Transparent;
            self.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }
    }
}
