/*
 * Keeps an ordered, duplicate-free list of PDF paths that the user builds with add, remove,
 * move-up and clear buttons, then merges them into one file through IPdfService. The
 * ObservableCollection is bound to the list box, and its change handler refreshes the count text
 * and the Merge button state after every edit. A merge copies the list, sets the _isMerging flag
 * so the button stays off, awaits the service, and on success removes only the copied paths.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    public partial class MergePdfPage : Page
    {
        /// <summary>
        /// Created in the constructor as a concrete PdfService and used only for the merge call.
        /// </summary>
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Bound to FileListBox, so its order is both the order shown and the order passed to the
        /// merge.
        /// </summary>
        private readonly ObservableCollection<string> _files;
        /// <summary>
        /// True only from the start of a merge to its finally block; UpdateFileCount reads it so a
        /// collection change during the await cannot re-enable the button.
        /// </summary>
        private bool _isMerging;

        public MergePdfPage()
        {
            InitializeComponent();
            _pdfService = new PdfService();
            _files = new ObservableCollection<string>();
            // The list box shows this same collection instance, so later Add, Remove and Move
            // calls appear without further refresh code.
            FileListBox.ItemsSource = _files;

            // Update count when collection changes
            _files.CollectionChanged += (s, e) => UpdateFileCount();
        }

        private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Multiselect = true,
                Title = "Select PDF Files to Merge"
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Exact string match, so a path already listed is skipped; picking three files
                    // of which one is already present adds two.
                    if (!_files.Contains(file))
                    {
                        _files.Add(file);
                    }
                }
            }
        }

        private void BtnClearFiles_Click(object sender, RoutedEventArgs e)
        {
            _files.Clear();
        }

        private void BtnRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button sits in a list item whose DataContext is that item's path string;
            // any other sender does nothing.
            if (sender is Button btn && btn.DataContext is string file)
            {
                _files.Remove(file);
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is string file)
            {
                int index = _files.IndexOf(file);
                // Index 0 is already at the top and -1 means the path is no longer listed; both
                // leave the list unchanged.
                if (index > 0)
                {
                    _files.Move(index, index - 1);
                }
            }
        }

        private async void BtnMerge_Click(object sender, RoutedEventArgs e)
        {
            // A merge needs at least two inputs; with one or none the user is warned and no save
            // dialog opens.
            if (_files.Count < 2)
            {
                MessageBox.Show("Please add at least 2 PDF files to merge.",
                    "Not Enough Files", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested save name is derived from the first listed file, so reordering the
            // list changes the default.
            var defaultOutput = FileNameHelper.GetDefaultOutputPath(_files.First(), ".pdf");

            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                InitialDirectory = System.IO.Path.GetDirectoryName(defaultOutput),
                FileName = System.IO.Path.GetFileName(defaultOutput),
                OverwritePrompt = false,
                Title = "Save Merged PDF"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // With OverwritePrompt off the dialog does not warn about an existing file;
                    // the chosen name goes through FileNameHelper.GetAvailablePath and only that
                    // result is passed to the service.
                    var outputPath = FileNameHelper.GetAvailablePath(saveDialog.FileName);
                    // The flag is set before the button is disabled so that any UpdateFileCount
                    // triggered during the await keeps it off.
                    _isMerging = true;
                    BtnMerge.IsEnabled = false;
                    BtnMerge.Content = "Merging...";

                    // A snapshot: the service call, the success count and the later removals all
                    // work from this copy even if the user edits the list while the merge runs.
                    var mergedFiles = _files.ToList();
                    var success = await _pdfService.MergePdfsAsync(mergedFiles, outputPath);

                    if (success)
                    {
                        var result = MessageBox.Show(
                            $"Successfully merged {mergedFiles.Count} PDFs!\n\nWould you like to open the merged file?",
                            "Success", MessageBoxButton.YesNo, MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            System.Diagnostics.Process.Start(outputPath);
                        }

                        // Only the merged files leave the list; files added during the merge stay.
                        foreach (var file in mergedFiles)
                        {
                            _files.Remove(file);
                        }
                    }
                    else
                    {
                        // On failure the list is left intact so the same files can be merged
                        // again.
                        MessageBox.Show("Failed to merge PDFs. Please check the files and try again.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error merging PDFs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Clearing the flag before UpdateFileCount lets the button state follow the
                    // current count, e.g. it stays disabled if fewer than two files remain after
                    // the merged ones were removed.
                    _isMerging = false;
                    UpdateFileCount();
                    BtnMerge.Content = "Merge PDFs";
                }
            }
        }

        private void UpdateFileCount()
        {
            // Zero files shows "No files added"; three show "3 file(s) added".
            TxtFileCount.Text = _files.Count == 0 ? "No files added" : $"{_files.Count} file(s) added";
            // Keeps the Merge button disabled until there are at least two files and while a merge
            // runs; the constructor's handler calls this on every collection change.
            BtnMerge.IsEnabled = !_isMerging && _files.Count >= 2;
        }
    }
}
