/*
 * Lets the user pick one PDF, reads its page count through IPdfService.LoadPdfAsync, and splits it
 * into a chosen folder with SplitPdfAsync, either whole or over a page range. The page count read
 * on browse fills the end-page box as a default. Because both System.Windows and
 * System.Windows.Forms are imported, the using aliases pin MessageBox, its enums and
 * OpenFileDialog to the WPF and Win32 types, while the folder picker comes from Windows Forms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace PdfFiller.Views
{
    public partial class SplitPdfPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Set on browse as soon as a file is chosen; the split reads it as the source file.
        /// </summary>
        private string _inputFile;
        /// <summary>
        /// Page count reported by LoadPdfAsync, used for the page-info text and the default end
        /// page.
        /// </summary>
        private int _pageCount;

        public SplitPdfPage()
        {
            InitializeComponent();
            _pdfService = new PdfService();
        }

        /// <summary>
        /// Async void because it is an event handler, so an exception from LoadPdfAsync is caught
        /// here and shown to the user.
        /// </summary>
        private async void BtnBrowse_Click(object sender, RoutedEventArgs e)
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

                try
                {
                    // The page info, options card and Split button are shown only after this load
                    // succeeds; an exception skips to the catch and leaves them as they were.
                    var pdfInfo = await _pdfService.LoadPdfAsync(dialog.FileName);
                    _pageCount = pdfInfo.PageCount;

                    TxtPageInfo.Text = $"📄 {_pageCount} page(s)";
                    TxtPageInfo.Visibility = Visibility.Visible;
                    OptionsCard.Visibility = Visibility.Visible;
                    BtnSplit.IsEnabled = true;

                    // A 12-page file sets the end page to "12", so a range split ends at the last
                    // page unless the user changes it.
                    TxtEndPage.Text = _pageCount.ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Asks for an output folder, then awaits SplitPdfAsync with the input path, that folder
        /// and either a page range or two nulls; the button is disabled for the call and restored
        /// in finally whatever the outcome.
        /// </summary>
        private async void BtnSplit_Click(object sender, RoutedEventArgs e)
        {
            // Use System.Windows.Forms.FolderBrowserDialog for folder selection in WPF
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select output folder for split PDFs"
            };

            // Windows Forms dialogs report DialogResult.OK rather than the nullable bool returned
            // by the Win32 dialogs above.
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    BtnSplit.IsEnabled = false;
                    BtnSplit.Content = "Splitting...";

                    int? startPage = null;
                    int? endPage = null;

                    // Only the range option reads the text boxes; otherwise both bounds stay null.
                    if (RbPageRange.IsChecked == true)
                    {
                        // int.Parse throws on empty or non-numeric text such as "abc"; the catch
                        // below shows that message and finally re-enables the button.
                        startPage = int.Parse(TxtStartPage.Text);
                        endPage = int.Parse(TxtEndPage.Text);
                    }

                    var success = await _pdfService.SplitPdfAsync(_inputFile, folderDialog.SelectedPath, startPage, endPage);

                    if (success)
                    {
                        var result = MessageBox.Show(
                            "PDF split successfully!\n\nWould you like to open the output folder?",
                            "Success", MessageBoxButton.YesNo, MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            // Opens the chosen folder in Explorer by passing its path as the
                            // argument.
                            Process.Start("explorer.exe", folderDialog.SelectedPath);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Failed to split PDF.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    BtnSplit.IsEnabled = true;
                    BtnSplit.Content = "Split PDF";
                }
            }
        }
    }
}
