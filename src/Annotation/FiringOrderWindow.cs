using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ScopemateShared.Models;
using Serilog;
using System.Runtime.Versioning;

namespace Annotation
{
    public sealed partial class FiringOrderWindow : Window
    {
        private readonly FiringOrderViewModel viewModel;
        private readonly ICommand _deleteRowCommand;

        public FiringOrderWindow()
        {
            InitializeComponent();

            viewModel = new FiringOrderViewModel();
            viewModel.LoadEntries();
            Entries.ItemsSource = viewModel.GetEntries();

            // Initialize the command with a callback that calls DeleteRow
            _deleteRowCommand = new DelegateCommand<FiringOrderEntry>(DeleteRow, null);
            // The Delete button in each row binds to DataContext.DeleteRowCommand on its ancestor
            // Window, so the window must be its own DataContext for that binding to resolve.
            this.DataContext = this;
        }

        public ICommand DeleteRowCommand => _deleteRowCommand;

        private void DeleteRow(FiringOrderEntry row)
        {
            if (row != null)
            {
                // The row is removed from the list GetEntries returns, and that same list is then
                // handed back to the view model.
                viewModel.GetEntries().Remove(row);
                viewModel.UpdateEntries(viewModel.GetEntries());
            }
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            viewModel.AddEntry();
        }

        private void SaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Save changes?", "Confirm Save", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                viewModel.SaveEntries();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Entries_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // RowEditEnding fires before the edited values reach the bound entry. Posting at
            // Background priority lets the grid's commit run first, so CommitEntries sees the
            // edited values.
            Dispatcher.BeginInvoke(new Action(CommitEntries), DispatcherPriority.Background);
        }

        private void CommitEntries()
        {
            viewModel.UpdateEntries(viewModel.GetEntries());
        }
    }
}
