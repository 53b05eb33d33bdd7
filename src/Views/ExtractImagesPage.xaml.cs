/*
 * Collects a source PDF path and an output folder through two dialogs, and enables the extract
 * button only once both are set. Extraction calls the PDF service's image extraction off the UI
 * thread and then shows the outcome in a result card and in a message box. A result with Success
 * false and a thrown exception take separate paths, and both end with the card visible and the
 * button enabled again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    /// <summary>
    /// Extract Images Page - Simple tool to extract all images from PDF
    /// </summary>
    public partial class ExtractImagesPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Both paths stay null until their dialog is confirmed, and cancelling a dialog leaves the
        /// previous value in place.
        /// </summary>
        private string _pdfFilePath;
        private string _outputFolderPath;

        public ExtractImagesPage()
        {
            InitializeComponent();
            _pdfService = new PdfService();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Select PDF File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _pdfFilePath = openFileDialog.FileName;
                TxtPdfPath.Text = _pdfFilePath;
                UpdateExtractButton();
            }
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder to save extracted images"
            };

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _outputFolderPath = folderBrowserDialog.SelectedPath;
                TxtOutputPath.Text = _outputFolderPath;
                UpdateExtractButton();
            }
        }

        private void UpdateExtractButton()
        {
            // Runs after each confirmed browse, so the button turns on only when both the file and
            // the folder have a non-empty path.
            BtnExtract.IsEnabled = !string.IsNullOrEmpty(_pdfFilePath) && !string.IsNullOrEmpty(_outputFolderPath);
        }

        private async void BtnExtract_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled first so a second click cannot start another extraction
                // while this one is awaited. Hiding the card removes the previous run's result
                // from view.
                BtnExtract.IsEnabled = false;
                ProgressBar.Visibility = Visibility.Visible;
                ProgressBar.IsIndeterminate = true;
                ResultCard.Visibility = Visibility.Collapsed;

                // Task.Run with an async delegate unwraps to the inner task, so awaiting it yields
                // the service's result object. The continuation resumes on the UI context, which
                // lets the following lines update controls.
                var result = await Task.Run(() => _pdfService.ExtractImagesAsync(_pdfFilePath, _outputFolderPath));

                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
                ResultCard.Visibility = Visibility.Visible;

                if (result.Success)
                {
                    TxtResults.Text = $"✅ Successfully extracted {result.ImageCount} image(s)\n\n" +
                                    $"Output location:\n{_outputFolderPath}\n\n" +
                                    $"Images keep the PDF file name with page and image numbers.";

                    var msg = System.Windows.MessageBox.Show(
                        $"Successfully extracted {result.ImageCount} image(s)!\n\n" +
                        "Would you like to open the output folder?",
                        "Extraction Complete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (msg == MessageBoxResult.Yes)
                    {
                        // If Process.Start throws here, the outer catch replaces the success text
                        // in the card with the error message.
                        System.Diagnostics.Process.Start(_outputFolderPath);
                    }
                }
                else
                {
                    TxtResults.Text = $"❌ Extraction failed\n\n{result.ErrorMessage}";
                    System.Windows.MessageBox.Show(
                        $"Failed to extract images:\n\n{result.ErrorMessage}",
                        "Extraction Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Repeats the completion steps above because the exception may come before they
                // ran, which would leave the progress bar spinning and the card hidden.
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
                ResultCard.Visibility = Visibility.Visible;
                TxtResults.Text = $"❌ Error occurred\n\n{ex.Message}";

                System.Windows.MessageBox.Show(
                    $"An error occurred:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, after a reported failure and after an exception. Both paths
                // are unchanged by the click, so enabling directly matches what
                // UpdateExtractButton would decide.
                BtnExtract.IsEnabled = true;
            }
        }
    }
}
