/*
 * Turns the chosen entry of a count combo box into an integer and passes its selection changes to
 * two handler chains that callers manage separately. The constructor hooks the combo box and
 * Loaded. OnLoaded then preselects the third entry, and every selection change, including that
 * preselection, runs the count handlers before the selection handlers.
 */
using System.Windows;
using System.Windows.Controls;
using App.CountSelection;

namespace Annotation
{
    public sealed partial class CountSelector : UserControl
    {
        /// <summary>
        /// Both chains start null. Delegate.Combine and Delegate.Remove return new delegates, so
        /// adding or removing a handler means reassigning the field.
        /// </summary>
        private SelectionChangedEventHandler countChanged;
        private SelectionChangedEventHandler selectionChanged;

        public CountSelector()
        {
            InitializeComponent();


            this.Loaded += OnLoaded;
            if (CountComboBox != null)
            {
                CountComboBox.SelectionChanged += OnCountComboBoxSelectionChanged;
            }
        }

        public int GetCount()
        {
            // Returns a number only when the selected item is a ComboItem whose display text, with
            // one fixed piece removed, parses as an int. No selection, another item type or
            // unparsable text all give 1.
            if (CountComboBox?.SelectedItem is ComboItem selectedItem && int.TryParse(selectedItem.DisplayText.ToString().Replace(StringTable.ti(1956446781), string.Empty), out int count))
            {
                return count;
            }
            return 1;
        }
        public int GetCurrentCount()
        {
            return GetCount();
        }

        public void AddCountChanged(SelectionChangedEventHandler handler)
        {
            countChanged = (SelectionChangedEventHandler)System.Delegate.Combine(countChanged, handler);
        }

        public void RemoveCountChanged(SelectionChangedEventHandler handler)
        {
            countChanged = (SelectionChangedEventHandler)System.Delegate.Remove(countChanged, handler);
        }

        public void AddSelectionChanged(SelectionChangedEventHandler handler)
        {
            selectionChanged = (SelectionChangedEventHandler)System.Delegate.Combine(selectionChanged, handler);
        }

        public void RemoveSelectionChanged(SelectionChangedEventHandler handler)
        {
            selectionChanged = (SelectionChangedEventHandler)System.Delegate.Remove(selectionChanged, handler);
        }


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (CountComboBox != null)
            {
                // Setting index 2 raises SelectionChanged, so subscribers get a call at load time
                // as well as on later user changes.
                CountComboBox.SelectedIndex = 2;
            }
        }

        private void OnCountComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Count handlers run first, and if one throws, the selection handlers for that change
            // are not reached.
            countChanged?.Invoke(this, e);


            selectionChanged?.Invoke(this, e);
        }
    }
}
