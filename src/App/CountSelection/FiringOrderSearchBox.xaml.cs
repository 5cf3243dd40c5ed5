/*
 * Two pickers produce a firing order and raise VehicleChosen with it. In the first, typing in the
 * text box queries a lazily created search client and the custom entries of a banner controller,
 * shows the combined FiringOrderEntry results in a popup, and reports a pick on Enter or mouse up.
 * In the second, a reload fills the combo box with saved history, ranked by use and recency, and
 * narrows it as the user types to entries containing the typed numbers in order. IsPopupOpen is
 * raised through PropertyChanged for the XAML, which is bound to the control itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ScopemateShared.Models;
using Serilog;


namespace App.CountSelection
{
	public sealed partial class FiringOrderSearchBox : UserControl, INotifyPropertyChanged
	{
		private bool _isPopupOpen = false;
		private System.Collections.ObjectModel.ObservableCollection<FiringOrderEntry> _items;
		/// <summary>
		/// Backing delegate for VehicleChosen, called by both pickers with the chosen firing order
		/// string.
		/// </summary>
		private Action<string> _onItemSelected;
		#region Events and Properties
		public System.Collections.ObjectModel.ObservableCollection<FiringOrderEntry> HistoricalItems
		{
			get => _items;
			set => _items = value;
		}

		public event Action<string> VehicleChosen
		{
			add { _onItemSelected += value; }
			remove { _onItemSelected -= value; }
		}

		/// <summary>
		/// Every set raises PropertyChanged, even when the value is unchanged.
		/// </summary>
		public bool IsPopupOpen
		{
			get => _isPopupOpen;
			set
			{
				_isPopupOpen = value;
				RaisePropertyChanged(nameof(IsPopupOpen));
			}
		}
		#endregion
		public FiringOrderSearchBox()
		{
			InitializeComponent();
			this.DataContext = this;
			
			// The field initializer has already created _bannerController, so it exists here and
			// is ready before SearchBox_TextChanged calls SearchCustomItems.
			_bannerController.InitializeController();
			
		}
		
		
		#region Utility Methods
		/// <summary>
		/// Filter matching function
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private bool DoesItemMatch(object item)
		{
			// Empty combo text lets every item through; an item that is not a string reaches the
			// matcher as null.
			if (string.IsNullOrEmpty(searchCombo.Text)) return true;
			var stringToCheck = item as string;

			return IsWildcardMatch(stringToCheck, searchCombo.Text);
		}
		/// <summary>
		/// Matches sequence of integers
		/// </summary>
		/// <param name="stringToCheck"></param>
		/// <param name="filterString"></param>
		/// <returns></returns>
		private bool IsWildcardMatch(string stringToCheck, string filterString)
		{
			// Example: filter "4 2" gives [4,2] and item "1-3-4-2" gives [1,3,4,2]; 4 is found at
			// index 2, then 2 is found at index 3, so it matches. Filter "2 4" finds 2 at index 3,
			// but no 4 at or after it, so it fails.
			int[] filterParts = ParseToInts(filterString);

			// A blank filter, or one with any token that is not an integer, matches everything.
			if (filterParts.Length == 0) return true;

			int nextMinIndex = 0;
			int[] stringParts = ParseToInts(stringToCheck);
			foreach (int part in filterParts)
			{
				var foundIndex = Array.IndexOf(stringParts, part, nextMinIndex);

				if (foundIndex == -1) return false;

				// Each later filter number is searched for from the previous hit onward, so the
				// filter numbers must occur in the same order as in the item.
				nextMinIndex = foundIndex;
			}

			return true;
		}

		/// <summary>
		/// Parses an input string into a sequence of integers.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private static int[] ParseToInts(string input)
		{
			if (string.IsNullOrWhiteSpace(input)) return new int[0];

			// Empty pieces are dropped, so "1 - 3,4" parses to [1,3,4].
			string[] parts = input.Split(new[] { '-', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			List<int> results = new List<int>();

			foreach (string part in parts)
			{
				if (int.TryParse(part, out int number))
				{
					results.Add(number);
				}
				else
				{
					// One bad token discards the whole input, so "1-a-3" yields an empty array.
					return new int[0];
				}
			}

			return results.ToArray();
		}

		/// <summary>
		/// Loads the firing order history, most used and most recent first
		/// </summary>
		/// <returns></returns>
		private async Task<List<string>> LoadRankedHistoryAsync()
		{
			try
			{
				// Example: history A, A, B ranks A first by count 2 against 1; equal counts are
				// ordered by the newest TimestampUtc in each group.
				return (await FiringOrderService.LoadHistoryAsync())
						.GroupBy(i => i.FiringOrder)
						.Select(group => new
						{
							Grouping = group.Key,
							Count = group.Count(),
							LastUpdated = group.Max(i => i.TimestampUtc)
						}).OrderByDescending(g => g.Count).ThenByDescending(g => g.LastUpdated)
						.ToList().Select(g => g.Grouping).ToList();
			}
			catch (Exception ex)
			{
				Log.Error(ex, $"Unable to set or fetch Speciality List");
				// On failure the reload shows an empty list and does not throw.
				return new List<string>();
			}
		}
		#endregion
		#region UI EventHandling
		private async void ReloadButton_Click(object sender, RoutedEventArgs e)
		{
			// The last pick is cleared, so it can be picked again and does not filter the new list.
			searchCombo.SelectedIndex = -1;
			searchCombo.Text = string.Empty;
			IsPopupOpen = true;
			try
			{
				var items = await LoadRankedHistoryAsync();
				
				if (searchCombo != null)
				{
					searchCombo.ItemsSource = items;
					// The filter is attached to the default view of each newly loaded list;
					// SearchCombo_PreviewTextInput refreshes that view to apply it again.
					var view = CollectionViewSource.GetDefaultView(searchCombo.ItemsSource);
					view.Filter = DoesItemMatch;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex,  $"Unable to set or fetch Speciality List");
			}
			

		}
		/// <summary>
		/// Filter Combobox
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnItemComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IsPopupOpen = false;
			// Extract the selected string
			var selectedString = searchCombo?.SelectedItem as string;
            
			// Clearing the selection on reload also comes through here with no selected item, so
			// no VehicleChosen event is raised for it.
			if (selectedString != null && !string.IsNullOrWhiteSpace(selectedString))
			{
				_onItemSelected?.Invoke(selectedString);
			}
		}
		private void ResultsList_KeyUp(object sender, KeyEventArgs e)
		{
			// Moving through the results only selects; Enter picks (a click picks on mouse up).
			if (e.Key == Key.Enter)
				PickSelectedResult();
		}
		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			IsPopupOpen = false;
		}

		
		public event PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private readonly BannerController _bannerController = new BannerController();
		private VehicleSearchClient _searchClient;
		private FiringOrderEntry _selectedVehicle;

		private VehicleSearchClient GetSearchClient()
		{
			// Created on the first non-blank search and reused after that.
			if (_searchClient == null)
			{
				_searchClient = new VehicleSearchClient();
			}
			return _searchClient;
		}


		public FiringOrderEntry SelectedVehicle
		{
			get => _selectedVehicle;
			set => _selectedVehicle = value;
		}

		private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			
			if (searchBox == null || resultsPopup == null || resultsList == null) return;

			string searchText = searchBox.Text;

			if (string.IsNullOrWhiteSpace(searchText))
			{
				resultsPopup.IsOpen = false;
				resultsList.ItemsSource = null;
				return;
			}

			try
			{
				
				var items = GetSearchClient().Search(searchText);
				var customItems = _bannerController.SearchCustomItems(searchText);
				// Client results come before custom items. The popup opens only when the combined
				// list has at least one entry.
				var results = items.Concat(customItems).ToList();
				// set items
				resultsList.ItemsSource = results;
                
				resultsPopup.IsOpen = results.Any();
			}
			catch (Exception ex)
			{
				// On failure the previous results and popup state are left as they were.
				Log.Error(ex,$"Unable to talk to model");
			}
			
		}

		private void SearchBox_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Down && resultsList != null)
			{
				resultsList.Focus();
				// Down moves focus into the list and selects its first row, so Enter in
				// ResultsList_KeyUp has an item to pick.
				resultsList.SelectedIndex = 0;
			}
			if (e.Key == Key.Enter && resultsList != null && resultsList.SelectedItem != null)
			{
				PickSelectedResult();
			}
			if (e.Key == Key.Escape)
			{
				if (resultsPopup != null)
					resultsPopup.IsOpen = false;
				if (searchCombo != null)
					searchCombo.IsDropDownOpen = false;
				IsPopupOpen = false;
			}
		}

		private void PopupListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			PickSelectedResult();
		}


		private void PickSelectedResult()
		{
			// This runs for Enter and mouse up, so one pick reports the order once.
			if (resultsList?.SelectedItem is FiringOrderEntry selected)
			{
				// Update UI immediately
				if (searchBox != null)
					searchBox.Text = selected.SearchedText;
				// Setting searchBox.Text above raises SearchBox_TextChanged, which may reopen the
				// popup, so it is closed after the text change.
				if (resultsPopup != null)
					resultsPopup.IsOpen = false;
				SelectedVehicle = selected;
				_onItemSelected?.Invoke(selected.FiringOrder);
				IsPopupOpen = false;
				
			}
		}
		private void SearchCombo_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// The view re-filters once the typed character has reached the combo text.
			Dispatcher.BeginInvoke(new Action(() => CollectionViewSource.GetDefaultView(searchCombo.ItemsSource)?.Refresh()));
            
			// Automatically open the dropdown as the user types
			if (!searchCombo.IsDropDownOpen) 
				searchCombo.IsDropDownOpen = true;
		}
		private void OpenAddItemWindow_Click(object sender, RoutedEventArgs e)
		{
			// Create and open the child window
			App.CountSelection.FiringOrderEditorWindow win = new App.CountSelection.FiringOrderEditorWindow();
			// With the owner set, ShowDialog blocks this handler until the editor is closed.
			win.Owner = Window.GetWindow(this);
			win.ShowDialog();
		}


		#endregion
	}
}
