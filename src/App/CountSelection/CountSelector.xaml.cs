/*
 * Wraps a combo box of count choices and reads the chosen count from the selected item's text.
 * Every selection change is relayed to two private events, which callers join or leave through the
 * Add and Remove methods. Once loaded, the control selects the entry at index 2, and that
 * selection goes through the same relaying handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace App.CountSelection
{
    /// <summary>
    /// Interaction logic for CountSelector.xaml
    /// </summary>
    public partial class CountSelector : UserControl
    {
        private event SelectionChangedEventHandler ItemChosen;
        private event SelectionChangedEventHandler ItemChanged;

        public CountSelector()
        {
            InitializeComponent();
            Loaded += CountSelector_Loaded;

            // ComboBox'taki seçim değiştiğinde eventi tetikleyin
            if (CountBox != null)
            {
                CountBox.SelectionChanged += (s, e) =>
                {
                    // For each selection change, ItemChosen subscribers run before ItemChanged
                    // subscribers.
                    ItemChosen?.Invoke(this, e);
                    ItemChanged?.Invoke(this, e);
                };
            }

        }

        public int ParseSelectedCount()
        {
            // Every lowercase x is removed before parsing, so "4x" or "x4" gives 4. A missing box,
            // no selection, a non-ComboItem or unparsable text all fall back to 1.
            if(CountBox?.SelectedItem is ComboItem item && int.TryParse(item.DisplayText.ToString().Replace("x", string.Empty), out int scale))
            {
                return scale;
            }
            return 1;
        }

        public int GetCount()
        {
            return ParseSelectedCount();
        }

       

        private void CountSelector_Loaded(object sender, RoutedEventArgs e)
        {
            if (CountBox != null)
            {
                CountBox.SelectedIndex = 2;
            }
        }

      

        public void AddItemChosen(SelectionChangedEventHandler selectionChanged)
        {
            this.ItemChosen += selectionChanged;
        }
        public void RemoveItemChosen(SelectionChangedEventHandler selectionChanged)
        {
            this.ItemChosen -= selectionChanged;
        }

        public void AddItemChanged(SelectionChangedEventHandler selectionChanged)
        {
            this.ItemChanged += selectionChanged;
        }
        public void RemoveItemChanged(SelectionChangedEventHandler selectionChanged)
        {
            this.ItemChanged -= selectionChanged;
        }

    }
}
