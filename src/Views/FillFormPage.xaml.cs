/*
 * Loads a PDF through the PDF service, shows its page and field counts, and binds one
 * FormFieldViewModel per form field to an items control for editing. Saving reads the values back
 * from those view models, keyed by field name, and passes them to the service's fill call with the
 * source path and a chosen output path. A clear button blanks every bound view model, and a
 * bool-to-visibility converter is declared alongside for bindings. The loaded document kept in a
 * field supplies both the suggested save name and the file path handed to the fill call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfFiller.Models;
using PdfFiller.Services;
using PdfFiller.ViewModels;

namespace PdfFiller.Views
{
    /// <summary>
    /// Fill Form Page - Shows form fields from a PDF and saves a filled copy
    /// </summary>
    public partial class FillFormPage : Page
    {
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Only assigned when LoadPdfAsync completes, so a failed load keeps whatever document was
        /// loaded before.
        /// </summary>
        private PdfDocument _currentDocument;

        public FillFormPage()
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
                TxtInputFile.Text = openFileDialog.FileName;
                
                try
                {
                    // The browse button is disabled and relabelled while loading, and the finally
                    // block restores both after success or failure.
                    BtnBrowse.IsEnabled = false;
                    BtnBrowse.Content = "Loading...";
                    
                    _currentDocument = await _pdfService.LoadPdfAsync(openFileDialog.FileName);
                    
                    PdfInfoPanel.Visibility = Visibility.Visible;
                    TxtPdfInfo.Text = $"📄 {_currentDocument.PageCount} page(s) | " +
                                    $"{_currentDocument.FormFields.Count} field(s)";
                    
                    // Field editing is offered only when the document reports forms and the field
                    // list is non-empty. A document flagged as having forms but with zero fields
                    // falls into the no-fields branch.
                    if (_currentDocument.HasForms && _currentDocument.FormFields.Any())
                    {
                        FormFieldsCard.Visibility = Visibility.Visible;
                        NoFieldsCard.Visibility = Visibility.Collapsed;
                        ActionButtons.Visibility = Visibility.Visible;
                        
                        // ToList builds the view models once. Without it, every enumeration of
                        // ItemsSource would rerun the Select and create fresh view models, so
                        // edits made in the UI would not reach the clear and save handlers.
                        var viewModels = _currentDocument.FormFields
                            .Select(f => new FormFieldViewModel(f))
                            .ToList();
                        
                        FormFieldsControl.ItemsSource = viewModels;
                    }
                    else
                    {
                        FormFieldsCard.Visibility = Visibility.Collapsed;
                        NoFieldsCard.Visibility = Visibility.Visible;
                        ActionButtons.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    // Hides every section, so no fields from an earlier document remain editable
                    // or saveable through the page after a failed load.
                    PdfInfoPanel.Visibility = Visibility.Collapsed;
                    FormFieldsCard.Visibility = Visibility.Collapsed;
                    NoFieldsCard.Visibility = Visibility.Collapsed;
                    ActionButtons.Visibility = Visibility.Collapsed;
                    
                    MessageBox.Show($"Error loading PDF: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    BtnBrowse.IsEnabled = true;
                    BtnBrowse.Content = "Browse...";
                }
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Before any load that produced fields, ItemsSource is null, the type pattern fails
            // and nothing happens. Otherwise, both Value and IsChecked are reset on every view
            // model regardless of field type.
            if (FormFieldsControl.ItemsSource is IEnumerable<FormFieldViewModel> viewModels)
            {
                foreach (var vm in viewModels)
                {
                    vm.Value = string.Empty;
                    vm.IsChecked = false;
                }
            }
        }

        private async void BtnFillPdf_Click(object sender, RoutedEventArgs e)
        {
            // Stops here when no PDF has loaded yet, since the path suggestion below reads
            // _currentDocument.FilePath.
            if (_currentDocument == null)
            {
                MessageBox.Show("Please select a PDF file first.", "No File Selected",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Get default output path
            string defaultName = FileNameHelper.GetDefaultOutputPath(_currentDocument.FilePath, ".pdf");
            
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                InitialDirectory = System.IO.Path.GetDirectoryName(defaultName),
                FileName = System.IO.Path.GetFileName(defaultName),
                OverwritePrompt = false, // Don't prompt - we handle file naming automatically
                Title = "Save Filled PDF"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Kept inside the try so that an exception while choosing the final path is
                    // reported like any other fill error.
                    string outputPath = FileNameHelper.GetAvailablePath(saveFileDialog.FileName);
                    
                    var fieldValues = new Dictionary<string, string>();
                    if (FormFieldsControl.ItemsSource is IEnumerable<FormFieldViewModel> viewModels)
                    {
                        foreach (var vm in viewModels)
                        {
                            // Checkbox fields send the text form of IsChecked instead of Value,
                            // and other fields send Value with null turned into an empty string.
                            // Because the indexer assigns, two view models sharing a field name
                            // leave only the later value in the dictionary.
                            if (vm.FormField.Type == FieldType.Checkbox)
                            {
                                fieldValues[vm.FormField.Name] = vm.IsChecked.ToString();
                            }
                            else
                            {
                                fieldValues[vm.FormField.Name] = vm.Value ?? string.Empty;
                            }
                        }
                    }

                    // A false return and a thrown exception are reported with different messages
                    // below.
                    bool success = await _pdfService.FillFormAsync(
                        _currentDocument.FilePath,
                        fieldValues,
                        outputPath);

                    if (success)
                    {
                        var result = MessageBox.Show(
                            "PDF filled successfully! Would you like to open the file?",
                            "Success",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            // Passes the new file's path to Process.Start. An exception here is
                            // caught by the outer catch and shown as a fill error.
                            System.Diagnostics.Process.Start(outputPath);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Failed to fill PDF. Please check the file and try again.", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error filling PDF: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    /// <summary>
    /// Converter for boolean to visibility
    /// </summary>
    public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Ignores targetType, parameter and culture. The cast requires a boolean, so a null or
        /// non-bool value throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Visible maps back to true; Collapsed and Hidden both give false.
            return (Visibility)value == Visibility.Visible;
        }
    }
}
