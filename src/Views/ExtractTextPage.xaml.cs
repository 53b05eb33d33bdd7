/*
 * Lets the user pick a PDF, extracts its text through the PDF service right after the pick, and
 * shows it in a text box. From there the text can be copied to the clipboard or written to a .txt
 * file. Saving suggests a name derived from the chosen PDF and writes with FileMode.CreateNew, so
 * an existing file at the final path is reported as an error instead of being overwritten.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    /// <summary>
    /// Simple Extract Text Page - Just view and copy text from PDF
    /// </summary>
    public partial class ExtractTextPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Set before extraction runs, so it holds the newly chosen path even if extraction then
        /// fails.
        /// </summary>
        private string _inputFile;

        public ExtractTextPage()
        {
            InitializeComponent();
            _pdfService = new PdfService();
        }

        private async void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Select PDF File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _inputFile = openFileDialog.FileName;
                TxtInputFile.Text = openFileDialog.FileName;

                // Extract text immediately and display
                try
                {
                    // Only reached after a confirmed pick. On failure, the result card and the
                    // previously shown text are left as they were, and a message box reports the
                    // error.
                    TxtExtractedText.Text = await _pdfService.ExtractTextAsync(openFileDialog.FileName);
                    ResultCard.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error extracting text: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TxtExtractedText.Text);
            MessageBox.Show("Text copied to clipboard!", "Success", 
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Without a chosen input file, the suggestion is built from a fixed name; otherwise it
            // is derived from the PDF path with a .txt extension. The dialog opens in that path's
            // folder with its file name filled in.
            string defaultName = string.IsNullOrWhiteSpace(_inputFile) ? FileNameHelper.GetAvailablePath("extracted_text.txt") : 
                FileNameHelper.GetDefaultOutputPath(_inputFile, ".txt");

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Text Files (*.txt)|*.txt",
                InitialDirectory = System.IO.Path.GetDirectoryName(defaultName),
                FileName = System.IO.Path.GetFileName(defaultName),
                OverwritePrompt = false // Don't prompt - we handle file naming automatically
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // Get available path (handles duplicates automatically)
                string outputPath = FileNameHelper.GetAvailablePath(saveFileDialog.FileName);
                
                try
                {
                    // CreateNew throws IOException when a file already exists at outputPath, and
                    // the catch below shows that as a save error. Encoding.UTF8 makes the
                    // StreamWriter write a byte order mark before the text.
                    using (var writer = new StreamWriter(new FileStream(outputPath, FileMode.CreateNew), System.Text.Encoding.UTF8))
                    {
                        writer.Write(TxtExtractedText.Text);
                    }

                    MessageBox.Show("Text saved successfully!", "Success", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error saving text: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
