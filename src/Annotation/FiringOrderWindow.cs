/*
 * Shows the entries from a BannerController in the Entries grid and writes the whole list back
 * through SaveItems after a row delete, a confirmed save, or a finished row edit. The window is
 * its own DataContext, so bindings in its markup can reach DeleteRowCommand, which routes the row
 * to DeleteRow.
 */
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
        private readonly BannerController viewModel;
        private readonly ICommand _deleteRowCommand;

        public FiringOrderWindow()
        {
            InitializeComponent();

            viewModel = new BannerController();
            viewModel.InitializeController();
            Entries.ItemsSource = viewModel.GetItems();

            // Initialize the command with a callback that calls DeleteRow
            _deleteRowCommand = new RelayCommand<FiringOrderEntry>(DeleteRow, null);
            // Bindings look up DeleteRowCommand on the window itself, so this must point at the
            // window rather than the controller.
            this.DataContext = this;
        }

        public ICommand DeleteRowCommand => _deleteRowCommand;

        private void DeleteRow(FiringOrderEntry row)
        {
            // A null row, for example a command fired with no bound item, does nothing and
            // triggers no save.
            if (row != null)
            {
                // The row is removed from the list GetItems returns, and that same list is then
                // saved by the controller.
                viewModel.GetItems().Remove(row);
                viewModel.SaveItems(viewModel.GetItems());
            }
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            viewModel.AddRow();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes saves; No or closing the dialog leaves the list unsaved.
            if (MessageBox.Show("Save changes?", "Confirm Save", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                viewModel.SaveItems(viewModel.GetItems());
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Entries_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // RowEditEnding is raised before the grid commits the edited values, so the save is
            // queued at Background priority and runs after the current edit handling has finished.
            Dispatcher.BeginInvoke(new Action(CommitEntries), DispatcherPriority.Background);
        }

        private void CommitEntries()
        {
            viewModel.SaveItems(viewModel.GetItems());
        }
    }
}
