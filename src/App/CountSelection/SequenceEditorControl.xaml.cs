using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace App.CountSelection
{
	/// <summary>
	/// The firing-order editor: one number box per cylinder, in firing order.
	/// </summary>
	public sealed partial class SequenceEditorControl : UserControl
	{
		private bool _swapping;

		/// <summary>Raised with the whole order when it is set or the user changes an entry.</summary>
		public event EventHandler<int[]> FiringOrderChanged;

		public SequenceEditorControl()
		{
			InitializeComponent();
		}

		/// <summary>Shows one entry per cylinder, numbered 1..count in turn.</summary>
		public void SetCylinderCount(int count)
		{
			ShowEntries(Enumerable.Range(1, count).ToArray());
		}

		/// <summary>Shows this firing order and reports it through FiringOrderChanged.</summary>
		public void UpdateInput(int[] order)
		{
			ShowEntries(order);
			FiringOrderChanged?.Invoke(this, GetOrder());
		}

		private void ShowEntries(int[] order)
		{
			EntryPanel.Children.Clear();
			int[] numbers = Enumerable.Range(1, order.Length).ToArray();
			foreach (int number in order)
			{
				ComboBox entry = new ComboBox { Width = 44, Margin = new Thickness(1), ItemsSource = numbers, SelectedItem = number };
				// Attached after the value is set, so only the user's changes reach the handler.
				entry.SelectionChanged += Entry_SelectionChanged;
				EntryPanel.Children.Add(entry);
			}
		}

		private int[] GetOrder()
		{
			return EntryPanel.Children.OfType<ComboBox>().Select(entry => (int)entry.SelectedItem).ToArray();
		}

		private void Entry_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_swapping || e.AddedItems.Count == 0 || e.RemovedItems.Count == 0) return;
			// The entry that held the chosen number takes this entry's old number, so the order keeps each
			// cylinder once.
			int chosen = (int)e.AddedItems[0];
			ComboBox other = EntryPanel.Children.OfType<ComboBox>().FirstOrDefault(entry => entry != sender && (int)entry.SelectedItem == chosen);
			if (other != null)
			{
				_swapping = true;
				other.SelectedItem = e.RemovedItems[0];
				_swapping = false;
			}
			FiringOrderChanged?.Invoke(this, GetOrder());
		}
	}
}
