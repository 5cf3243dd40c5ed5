using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScopemateShared.Models;

namespace App.CountSelection
{
	public sealed partial class FiringOrderEditorWindow : Window
	{
		private readonly BannerController _controller;
		private readonly ICommand _deleteRowCommand;

		public FiringOrderEditorWindow()
		{
			InitializeComponent();
			
			_controller = new BannerController();
			// This window builds its own controller, so edits reach the search box only through
			// what SaveItems persists.
			_controller.InitializeController();
			// 1. Bind the DataGrid directly to the controller's collection
			entryGrid.ItemsSource = _controller.GetItems();
            
			// 2. Initialize the delete command
			_deleteRowCommand = new RelayCommand<FiringOrderEntry>(itemToDelete =>
			{
				if (itemToDelete != null)
				{
					// The list is saved right after each removal, so a delete is stored with no
					// further step.
					_controller.GetItems().Remove(itemToDelete);
					_controller.SaveItems(_controller.GetItems()); 
				}
			}, null);

			// Set DataContext to self so the XAML binding on DeleteRowCommand works
			this.DataContext = this;
		}

		// Expose command for the XAML button binding
		public ICommand DeleteRowCommand => _deleteRowCommand;

		private void BtnAddRow_Click(object sender, RoutedEventArgs e)
		{
			_controller.AddRow();
		}

		// Button to wipe all custom layout entries entirely
		private void BtnClearCustom_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("This will completely wipe your custom layout items. Continue?", "Confirm Reset",
				    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				_controller.ClearCustomItems();
			}
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void EntryGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
		{
			// Defer execution until the edit has been committed
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				_controller.SaveItems(_controller.GetItems()); 
                
			}), System.Windows.Threading.DispatcherPriority.Background);
		}
	}
}
