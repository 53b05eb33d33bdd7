/*
 * Lets the user pick one PDF and write a password-protected copy through IPdfService. Browsing
 * stores the path in _inputFile and reveals the options card and Protect button; protecting
 * requires a non-blank user password, asks for a save location, and passes the user password and
 * an optional owner password to ProtectPdfAsync. The button is disabled while the call runs and
 * restored in every outcome.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    public partial class ProtectPdfPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Set only by BtnBrowse_Click; BtnProtect_Click reads it as the source file.
        /// </summary>
        private string _inputFile;

        public ProtectPdfPage()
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
                // Enabling the button here, after a file is chosen, is what gives BtnProtect_Click
                // a path in _inputFile.
                BtnProtect.IsEnabled = true;
            }
        }

        private async void BtnProtect_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only counts as missing, so a password of "   " stops here before any
            // dialog opens.
            if (string.IsNullOrWhiteSpace(TxtUserPassword.Password))
            {
                MessageBox.Show("Please enter a user password.", "Password Required",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default output name is derived from the input file's path.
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
                    // OverwritePrompt is off, so the dialog does not flag existing files; the name
                    // actually used comes from FileNameHelper.GetAvailablePath.
                    var outputPath = FileNameHelper.GetAvailablePath(saveDialog.FileName);
                    BtnProtect.IsEnabled = false;
                    BtnProtect.Content = "Protecting...";

                    // A blank or whitespace owner password becomes null, leaving ProtectPdfAsync
                    // to handle an absent owner password.
                    string ownerPassword = string.IsNullOrWhiteSpace(TxtOwnerPassword.Password)
                        ? null
                        : TxtOwnerPassword.Password;

                    var success = await _pdfService.ProtectPdfAsync(_inputFile, outputPath,
                        TxtUserPassword.Password, ownerPassword);

                    if (success)
                    {
                        MessageBox.Show($"PDF protected successfully!\n\nPassword: {TxtUserPassword.Password}",
                            "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Both boxes are cleared only after success, so a failed or throwing call
                        // keeps the entered passwords for another try.
                        TxtUserPassword.Clear();
                        TxtOwnerPassword.Clear();
                    }
                    else
                    {
                        MessageBox.Show("Failed to protect PDF.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs after success, failure and exceptions alike; _inputFile stays set, so
                    // the same file can be protected again.
                    BtnProtect.IsEnabled = true;
                    BtnProtect.Content = "Protect PDF";
                }
            }
        }
    }
}
