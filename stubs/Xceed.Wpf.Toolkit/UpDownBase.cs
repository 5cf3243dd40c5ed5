// Stand-in for the Xceed.Wpf.Toolkit numeric up-down controls (not served here): a text box with step buttons,
// bounded by Minimum/Maximum, raising ValueChanged with the old and new value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>Numeric up-down over a nullable value type T.</summary>
    public abstract class UpDownBase<T> : ContentControl where T : struct, IComparable<T>
    {
        /// <summary>The current value, null when the text is empty.</summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        /// <summary>The lowest value allowed.</summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(T), typeof(UpDownBase<T>), new PropertyMetadata(default(T), OnBoundsChanged));

        /// <summary>The highest value allowed.</summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(T), typeof(UpDownBase<T>), new PropertyMetadata(default(T), OnBoundsChanged));

        /// <summary>The value taken when the text is cleared.</summary>
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
            nameof(DefaultValue), typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null));

        /// <summary>Raised with the old and new value whenever Value changes.</summary>
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private readonly TextBox _textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        private bool _writingText;

        protected UpDownBase(T minimum, T maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
            var up = new RepeatButton { Content = "\u25B2", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            var down = new RepeatButton { Content = "\u25BC", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            up.Click += (s, e) => Step(+1);
            down.Click += (s, e) => Step(-1);
            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(_textBox);
            var border = new Border { Child = panel };
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { Source = this });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(BorderBrush)) { Source = this });
            border.BorderThickness = new Thickness(1);
            Content = border;
            _textBox.LostFocus += (s, e) => Text = _textBox.Text;
            _textBox.KeyDown += OnTextKeyDown;
        }

        /// <summary>The current value.</summary>
        public T? Value
        {
            get => (T?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>The lowest value allowed.</summary>
        public T Minimum
        {
            get => (T)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>The highest value allowed.</summary>
        public T Maximum
        {
            get => (T)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>The value taken when the text is cleared.</summary>
        public T? DefaultValue
        {
            get => (T?)GetValue(DefaultValueProperty);
            set => SetValue(DefaultValueProperty, value);
        }

        /// <summary>The text shown; setting it parses it into Value (empty text gives DefaultValue).</summary>
        public string Text
        {
            // Text here is a plain property over the inner text box, so it cannot be a binding
            // target, whereas the toolkit declares Text as a dependency property.
            get => _textBox.Text;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Value = DefaultValue;
                else if (TryParse(value.Trim(), out var parsed))
                    Value = parsed;
                ShowValue();
            }
        }

        /// <summary>Raised with the old and new value whenever Value changes.</summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        protected abstract bool TryParse(string text, out T value);
        protected abstract T Add(T value, int steps);
        protected abstract string Format(T value);

        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Text = _textBox.Text;
            else if (e.Key == Key.Up) Step(+1);
            else if (e.Key == Key.Down) Step(-1);
        }

        private void Step(int steps)
        {
            Value = Add(Value ?? DefaultValue ?? Minimum, steps);
        }

        private void ShowValue()
        {
            if (_writingText) return;
            _writingText = true;
            _textBox.Text = Value.HasValue ? Format(Value.Value) : string.Empty;
            _writingText = false;
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var self = (UpDownBase<T>)d;
            if (baseValue is not T v) return baseValue;
            if (v.CompareTo(self.Minimum) < 0) return self.Minimum;
            if (v.CompareTo(self.Maximum) > 0) return self.Maximum;
            return v;
        }

        private static void OnBoundsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (UpDownBase<T>)d;
            self.ShowValue();
            self.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        protected static CultureInfo Culture => CultureInfo.CurrentCulture;
    }

    /// <summary>Up-down for whole numbers.</summary>
    public class IntegerUpDown : UpDownBase<int>
    {
        public IntegerUpDown() : base(int.MinValue, int.MaxValue) { }
        protected override bool TryParse(string text, out int value) => int.TryParse(text, NumberStyles.Integer, Culture, out value);
        protected override int Add(int value, int steps) => (int)Math.Clamp((long)value + steps, int.MinValue, int.MaxValue);
        protected override string Format(int value) => value.ToString(Culture);
    }

    /// <summary>Up-down for decimal numbers, stepping by 0.1.</summary>
    public class DecimalUpDown : UpDownBase<decimal>
    {
        public DecimalUpDown() : base(decimal.MinValue, decimal.MaxValue) { }
        protected override bool TryParse(string text, out decimal value) => decimal.TryParse(text, NumberStyles.Number, Culture, out value);
        /// <summary>
        /// Each step is a fixed 0.1, and IntegerUpDown's a fixed 1; the toolkit's up-down controls
        /// take their step from an Increment property, which these classes lack.
        /// </summary>
        protected override decimal Add(decimal value, int steps) => value + steps * 0.1m;
        protected override string Format(decimal value) => value.ToString("0.##", Culture);
    }
}
