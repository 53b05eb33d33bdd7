/*
 * Lets the user pick a PDF, enter watermark text and save a watermarked copy through PdfService.
 * Browsing stores the chosen path and reveals the options. The watermark button then checks the
 * text, proposes a free output name beside the input, awaits the service and reports the outcome
 * in a message box. The button is disabled while the service runs and restored whatever the
 * outcome.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    public partial class WatermarkPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Null until a file is picked; the Add Watermark button stays disabled until then.
        /// </summary>
        private string _inputFile;

        public WatermarkPage()
        {
            InitializeComponent();
            _pdfService = new PdfService();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Select PDF File"
            };

            if (dialog.ShowDialog() == true)
            {
                _inputFile = dialog.FileName;
                TxtInputFile.Text = dialog.FileName;
                OptionsCard.Visibility = Visibility.Visible;
                BtnWatermark.IsEnabled = true;
            }
        }

        private async void BtnWatermark_Click(object sender, RoutedEventArgs e)
        {
            // An empty text stops before any file dialog opens.
            if (string.IsNullOrWhiteSpace(TxtWatermarkText.Text))
            {
                MessageBox.Show("Please enter the watermark text.", "Text Required",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The input file itself exists, so the proposed name is always a numbered variant: for
            // report.pdf it is report (1).pdf, or the next free number.
            var defaultOutput = FileNameHelper.GetDefaultOutputPath(_inputFile, ".pdf");

            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                InitialDirectory = System.IO.Path.GetDirectoryName(defaultOutput),
                FileName = System.IO.Path.GetFileName(defaultOutput),
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // No overwrite prompt is shown because the chosen name is swapped for a free
                    // one here: picking an existing out.pdf writes out (1).pdf.
                    var outputPath = FileNameHelper.GetAvailablePath(saveDialog.FileName);
                    // Disabled while the service runs so that a second click cannot start another
                    // run; the finally block restores it.
                    BtnWatermark.IsEnabled = false;
                    BtnWatermark.Content = "Adding...";

                    var success = await _pdfService.AddWatermarkAsync(_inputFile, TxtWatermarkText.Text, outputPath);

                    // The service gives false for any failure, with no message, so only a general
                    // error can be shown.
                    if (success)
                    {
                        MessageBox.Show("Watermark added successfully!", "Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Failed to add watermark.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    BtnWatermark.IsEnabled = true;
                    BtnWatermark.Content = "Add Watermark";
                }
            }
        }
    }
}
