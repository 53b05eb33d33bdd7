/*
 * Hosts a Syncfusion PdfViewer where the user fills form fields directly on the rendered page,
 * then saves the viewer's current document to a new file. Opening a file calls the viewer's Load
 * and then polls PageCount every 500 ms with a DispatcherTimer. The first tick that sees pages
 * runs OnPdfLoaded, which reveals the viewer, enables saving and starts tracking input.
 * PdfViewer_DocumentLoaded can also run OnPdfLoaded, and _isDocumentLoaded keeps the two routes
 * from both completing setup for one load. _hasUnsavedChanges drives a save prompt before another
 * file is opened and is cleared by a load or a successful save.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Syncfusion.Windows.PdfViewer;
using PdfFiller.Services;

namespace PdfFiller.Views
{
    /// <summary>
    /// Fill Form Page using Syncfusion PDF Viewer
    /// Allows users to view PDF and fill fields by clicking directly on the document
    /// </summary>
    public partial class FillFormPageSyncfusion : Page
    {
        /// <summary>
        /// Set as soon as a load starts, before the viewer has pages, and it is the only thing
        /// BtnSave_Click checks before saving.
        /// </summary>
        private string _currentFilePath;
        /// <summary>
        /// Becomes true on any mouse-down or key-down inside the viewer, not only on edits, so
        /// clicking a page also counts as a change.
        /// </summary>
        private bool _hasUnsavedChanges = false;
        /// <summary>
        /// Reset to false before each Load and set to true by OnPdfLoaded; both the timer tick and
        /// the DocumentLoaded handler read it.
        /// </summary>
        private bool _isDocumentLoaded = false;

        public FillFormPageSyncfusion()
        {
            InitializeComponent();
            ConfigurePdfViewer();
        }

        /// <summary>
        /// Configure PDF viewer settings
        /// </summary>
        private void ConfigurePdfViewer()
        {
            // Enable text selection and searching for easier field identification
            PdfViewer.IsTextSelectionEnabled = true;
            PdfViewer.IsTextSearchEnabled = true;
            
            // Hook the viewer control's Loaded event
            PdfViewer.Loaded += PdfViewer_ControlLoaded;
        }

        /// <summary>
        /// Handler for the viewer control's Loaded event
        /// </summary>
        private void PdfViewer_ControlLoaded(object sender, RoutedEventArgs e)
        {
            // Document loading is handled in LoadPdfDocument method
        }

        /// <summary>
        /// Open PDF file button click
        /// </summary>
        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Yes runs the full save flow first and then carries on to the open dialog, No skips
            // saving, and Cancel stops here.
            if (_hasUnsavedChanges)
            {
                var result = MessageBox.Show(
                    "You have unsaved changes. Do you want to save before opening a new file?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    BtnSave_Click(sender, e);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Select PDF File to Fill"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LoadPdfDocument(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Load PDF document in the viewer
        /// </summary>
        private void LoadPdfDocument(string filePath)
        {
            try
            {
                TxtStatus.Text = "Loading PDF...";
                _currentFilePath = filePath;
                // Cleared before Load so the new document's setup runs again even when a previous
                // file had finished loading.
                _isDocumentLoaded = false;

                // Load the PDF
                PdfViewer.Load(filePath);

                // Create a timer to check when the document is loaded
                System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(500);
                // The lambda captures the local timer so it can stop itself, and it checks
                // _isDocumentLoaded so OnPdfLoaded does not run again after the DocumentLoaded
                // handler already ran it. Example: Load at 0 ms with pages available at 700 ms
                // means the 500 ms tick sees no pages and the 1000 ms tick stops the timer and
                // finishes setup.
                timer.Tick += (s, args) =>
                {
                    // Check if document is loaded by checking page count
                    if (PdfViewer.PageCount > 0 && !_isDocumentLoaded)
                    {
                        timer.Stop();
                        OnPdfLoaded();
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown while Load is called or while the timer is set up.
                // Exceptions inside a later tick are outside this try.
                MessageBox.Show(
                    $"Error loading PDF: {ex.Message}\n\nPlease check:\n" +
                    "• File is valid PDF\n" +
                    "• Not password protected\n" +
                    "• Not corrupted",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                TxtStatus.Text = "Error loading PDF";
            }
        }

        /// <summary>
        /// Called when PDF is successfully loaded
        /// </summary>
        private void OnPdfLoaded()
        {
            try
            {
                // Marks this load as finished, which the timer tick and PdfViewer_DocumentLoaded
                // check before calling here.
                _isDocumentLoaded = true;
                
                // Hide welcome panel, show PDF viewer
                WelcomePanel.Visibility = Visibility.Collapsed;
                PdfViewer.Visibility = Visibility.Visible;
                
                // Enable save button
                BtnSave.IsEnabled = true;

                TxtStatus.Text = $"Loaded: {Path.GetFileName(_currentFilePath)} - Click on fields to edit";
                // Always reports page 1 as current. PageCount is read from the viewer at the
                // moment setup runs.
                TxtPageInfo.Text = $"Page 1 of {PdfViewer.PageCount}";
                TxtFieldCount.Text = "Form fields ready for editing";
                // Reset here so the prompt in BtnOpenFile_Click appears only after input on the
                // newly loaded document.
                _hasUnsavedChanges = false;
                
                // Mark the document as modified on mouse or keyboard input
                PdfViewer.PreviewMouseDown += (s, args) =>
                {
                    _hasUnsavedChanges = true;
                    TxtStatus.Text = "Modified - Remember to save!";
                };
                
                PdfViewer.PreviewKeyDown += (s, args) =>
                {
                    _hasUnsavedChanges = true;
                    TxtStatus.Text = "Modified - Remember to save!";
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error after loading: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// DocumentLoaded event handler
        /// </summary>
        private void PdfViewer_DocumentLoaded(object sender, EventArgs e)
        {
            if (!_isDocumentLoaded)
            {
                OnPdfLoaded();
            }
        }

        /// <summary>
        /// Save filled PDF button click
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentFilePath))
            {
                MessageBox.Show(
                    "No PDF loaded.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Get default output path
            string defaultName = FileNameHelper.GetDefaultOutputPath(_currentFilePath, ".pdf");
            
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
                    // Get available path (handles duplicates automatically)
                    string outputPath = FileNameHelper.GetAvailablePath(saveFileDialog.FileName);
                    
                    // outputPath comes from FileNameHelper.GetAvailablePath applied to the
                    // dialog's chosen name. The viewer's Save writes the document as it is
                    // currently filled in the viewer.
                    TxtStatus.Text = "Saving PDF...";
                    
                    // Save the PDF with filled form fields
                    PdfViewer.Save(outputPath);
                    
                    // Cleared only after Save returns without throwing. A failed save keeps the
                    // flag, so the open-file prompt still appears.
                    _hasUnsavedChanges = false;
                    TxtStatus.Text = "PDF saved successfully!";

                    var result = MessageBox.Show(
                        "PDF filled and saved successfully!\n\nWould you like to open the saved file?",
                        "Success",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // A failure to open the saved file is not treated as a save error; the
                            // inner catch just shows where the file was written.
                            System.Diagnostics.Process.Start(outputPath);
                        }
                        catch
                        {
                            MessageBox.Show(
                                $"File saved to:\n{outputPath}",
                                "Saved",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Error saving PDF: {ex.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    TxtStatus.Text = "Error saving PDF";
                }
            }
        }
    }
}
