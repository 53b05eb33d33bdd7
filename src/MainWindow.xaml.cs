/*
 * The application's shell window. It hosts the feature pages in MainFrame and highlights the
 * sidebar button that matches the current page. The whole RootGrid stays disabled and dimmed until
 * the shared LicenseGate reports a license, either from the startup check or from the modal
 * ActivationWindow. If the dialog does not end in a licensed state, the application shuts down.
 * Window size, position and state are restored from Settings in the constructor and saved back on
 * closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfFiller.Properties;
using PdfFiller.Views;
using PdfFiller.LicenseSystem;

namespace PdfFiller
{
    public partial class MainWindow : Window
    {
        private readonly LicenseGate _licenseGate;
        private bool _isActivationDialogOpen;

        /// <summary>
        /// Uses the gate created in App.OnStartup, or a new default gate if App.LicenseGate has not
        /// been set yet.
        /// </summary>
        public MainWindow() : this(App.LicenseGate ?? PdfFiller.LicenseSystem.LicenseGate.CreateDefault())
        {
        }

        public MainWindow(LicenseGate licenseGate)
        {
            _licenseGate = licenseGate ?? throw new ArgumentNullException("licenseGate");
            InitializeComponent();

            // Restore window size and position
            RestoreWindowState();

            // Load default page: fill form
            MainFrame.Navigate(new FillFormPageSyncfusion());
            // The UI starts disabled until EnsureLicensedOnStartupAsync or an activation enables
            // it.
            SetLicensed(false);
            UpdateLicenseUi(null);
        }

        /// <summary>
        /// Called by App after Show. It checks the stored license and otherwise asks for
        /// activation, passing along the check's message.
        /// </summary>
        public async System.Threading.Tasks.Task EnsureLicensedOnStartupAsync()
        {
            SetLicensed(false);
            // 1. Check local license
            LicenseGateResult checkResult = await _licenseGate.CheckAccessAsync();
            if (checkResult.IsLicensed)
            {
                SetLicensed(true);
                UpdateLicenseUi(checkResult);
                return;
            }

            // 2. Display activation window if not valid
            ShowActivationRequired(checkResult.Message);
        }

        private void ShowActivationRequired(string initialMessage)
        {
            bool? result = ShowActivationWindow(initialMessage);
            // Requires both a true dialog result and a licensed gate before the UI is enabled.
            if (result == true && _licenseGate.IsLicensed)
            {
                SetLicensed(true);
                UpdateLicenseUi(null);
                return;
            }

            // Cancelling, closing the dialog or failing to activate all end the application here.
            Application.Current.Shutdown();
        }

        private bool? ShowActivationWindow(string initialMessage)
        {
            // A second request while the dialog is already open returns false and opens no second
            // dialog.
            if (_isActivationDialogOpen)
                return false;

            _isActivationDialogOpen = true;
            try
            {
                ActivationWindow window = new ActivationWindow(_licenseGate, initialMessage)
                {
                    Owner = this
                };
                // ShowDialog blocks until the dialog closes and returns the DialogResult set in
                // ActivationWindow.
                return window.ShowDialog();
            }
            finally
            {
                // Cleared in finally, so an exception from the dialog does not block later
                // requests.
                _isActivationDialogOpen = false;
            }
        }

        private void SetLicensed(bool isLicensed)
        {
            RootGrid.IsEnabled = isLicensed;
            // Disabling RootGrid blocks input to every child control, and the 0.55 opacity shows
            // that state visually.
            RootGrid.Opacity = isLicensed ? 1.0 : 0.55;
        }

        private void UpdateLicenseUi(LicenseGateResult gateResult)
        {
            if (_licenseGate.IsLicensed)
            {
                // The "(offline)" label needs a result with IsOfflineGrace, so calls that pass
                // null show the plain activated text.
                lblStatus.Text = gateResult != null && gateResult.IsOfflineGrace ? "Professional PDF Tool - Activated (offline)" : "Professional PDF Tool - Activated";
                TxtActivateButton.Text = "Activation";
                BtnResetActivation.Visibility = Visibility.Visible;
            }
            else
            {
                lblStatus.Text = "Professional PDF Tool - Not Activated";
                TxtActivateButton.Text = "Activate";
                BtnResetActivation.Visibility = Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Handle Fill Form button
        /// </summary>
        private void BtnFillForm_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new FillFormPageSyncfusion());
            HighlightButton(BtnFillForm);
        }

        private void BtnMergePdf_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new MergePdfPage());
            HighlightButton(BtnMergePdf);
        }

        private void BtnSplitPdf_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new SplitPdfPage());
            HighlightButton(BtnSplitPdf);
        }

        private void BtnExtractText_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ExtractTextPage());
            HighlightButton(BtnExtractText);
        }

        private void BtnAddWatermark_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new WatermarkPage());
            HighlightButton(BtnAddWatermark);
        }

        private void BtnProtectPdf_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ProtectPdfPage());
            HighlightButton(BtnProtectPdf);
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new AboutPage());
            HighlightButton(BtnAbout);
        }

        /// <summary>
        /// Resets all eight sidebar buttons before highlighting one, so a new sidebar button has to
        /// be added to this list. FindResource throws if SidebarHoverBrush is not defined.
        /// </summary>
        private void HighlightButton(Button button)
        {
            // Reset all buttons to transparent
            BtnFillForm.Background = Brushes.Transparent;
            BtnMergePdf.Background = Brushes.Transparent;
            BtnSplitPdf.Background = Brushes.Transparent;
            BtnExtractText.Background = Brushes.Transparent;
            BtnAddWatermark.Background = Brushes.Transparent;
            BtnProtectPdf.Background = Brushes.Transparent;
            BtnAbout.Background = Brushes.Transparent;
            BtnExtractImages.Background = Brushes.Transparent;

            // Highlight selected button
            button.Background = (Brush)FindResource("SidebarHoverBrush");
        }

        /// <summary>
        /// Restore window size and position from saved state
        /// </summary>
        private void RestoreWindowState()
        {
            // Restore size
            if (Settings.Default.WindowWidth > 0)
                Width = Settings.Default.WindowWidth;
            // Zero or negative saved sizes are treated as unset, so the XAML defaults stay in
            // place.
            if (Settings.Default.WindowHeight > 0)
                Height = Settings.Default.WindowHeight;

            // Restore position
            if (Settings.Default.WindowLeft >= 0 && Settings.Default.WindowTop >= 0)
            {
                // Position is restored only when both saved coordinates are non-negative, so
                // positions left of or above the origin are not restored.
                Left = Settings.Default.WindowLeft;
                Top = Settings.Default.WindowTop;

                // Ensure window is visible on screen (not on a disconnected monitor)
                if (!IsWindowOnScreen())
                {
                    // The window is not yet shown in the constructor, so this startup location
                    // still takes effect and overrides the Left and Top set above.
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                }
            }

            // Restore window state (Maximized, Normal, etc.)
            if (Settings.Default.WindowState != WindowState.Minimized)
            {
                // A saved Minimized state is never restored, so the window does not start hidden
                // in the taskbar.
                WindowState = Settings.Default.WindowState;
            }

            // Save window state when closing
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Check if window is visible on any available screen
        /// </summary>
        private bool IsWindowOnScreen()
        {
            // Left, Top, Width and Height are device-independent units while WorkingArea is in
            // pixels, so the window rectangle is scaled by the DPI before they are compared.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Example: at a 1.5 scale, Left 100 and Width 800 become 150 and 1350 pixels.
            double windowLeft = Left * dpi.DpiScaleX;
            double windowTop = Top * dpi.DpiScaleY;
            double windowRight = windowLeft + Width * dpi.DpiScaleX;
            double windowBottom = windowTop + Height * dpi.DpiScaleY;

            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                var bounds = screen.WorkingArea;
                // Any partial overlap with a screen's working area counts as on screen; the window
                // does not have to fit entirely.
                if (windowRight > bounds.Left && windowLeft < bounds.Right &&
                    windowBottom > bounds.Top && windowTop < bounds.Bottom)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Save window state when closing
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save window state (Maximized, Normal)
            Settings.Default.WindowState = WindowState;

            // Only save size/position if window is in normal state (not minimized or maximized)
            if (WindowState == WindowState.Normal)
            {
                // Minimized windows match neither branch, so only their state is saved and the
                // earlier size and position are kept.
                Settings.Default.WindowWidth = Width;
                Settings.Default.WindowHeight = Height;
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
            }
            else if (WindowState == WindowState.Maximized)
            {
                // Save RestoreBounds for maximized window
                Settings.Default.WindowWidth = RestoreBounds.Width;
                Settings.Default.WindowHeight = RestoreBounds.Height;
                Settings.Default.WindowLeft = RestoreBounds.Left;
                Settings.Default.WindowTop = RestoreBounds.Top;
            }

            // Persists the user settings so that RestoreWindowState can read them on the next
            // launch.
            Settings.Default.Save();
        }
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // When already licensed, this only reports the activation and leaves the UI unchanged.
            if (_licenseGate.IsLicensed)
            {
                MessageBox.Show("PDF Form Editor is activated.", "Activation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetLicensed(false);
            // This reuses the startup path, so cancelling the dialog here also shuts the
            // application down.
            ShowActivationRequired(null);
        }

        private void lblStatus_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The status label acts as a second activate button.
            BtnActivate_Click(sender, e);
        }

        private void BtnExtractImages_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ExtractImagesPage());
            HighlightButton(BtnExtractImages);
        }

        private async void BtnResetActivation_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirmation = MessageBox.Show(
                "Reset activation clears the local activation on this computer and notifies InstallWise. It does not revoke the server license.",
                "Reset Activation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmation != MessageBoxResult.Yes)
                return;

            // The UI is disabled before deactivation and stays disabled unless the activation that
            // follows succeeds.
            SetLicensed(false);
            try
            {
                // Both messages report the local activation as cleared; Success only decides
                // whether the remote notification is reported.
                LicenseResult deactivateResult = await _licenseGate.DeactivateAndClearAsync();
                MessageBox.Show(
                    deactivateResult.Success ? "Local activation was cleared and InstallWise was notified." : "Local activation was cleared. InstallWise could not be notified right now.",
                    "Reset Activation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                // Runs even if deactivation throws, so the status text and reset button match the
                // gate's current state.
                UpdateLicenseUi(null);
            }

            // Reached only when deactivation did not throw. The user must activate again or the
            // application closes.
            ShowActivationRequired(null);
        }
    }
}
