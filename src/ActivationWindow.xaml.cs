/*
 * A modal dialog that takes a license key and passes it to the shared LicenseGate. As the user
 * types, the key is rewritten into uppercase groups of five letters or digits. Activation runs
 * asynchronously, with every control disabled until it finishes. On success the dialog closes with
 * DialogResult true; otherwise it shows the gate's message and stays open. The buy and recover
 * buttons open the gate's configured links in the shell, and show the link in a message box if
 * that fails.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Windows;
using PdfFiller.LicenseSystem;

namespace PdfFiller
{
    public partial class ActivationWindow : Window
    {
        private readonly LicenseGate _licenseGate;
        /// <summary>
        /// Guards TextChanged against re-entry, because assigning TxtLicenseKey.Text inside the
        /// handler raises TextChanged again.
        /// </summary>
        private bool _isFormatting;

        public ActivationWindow(LicenseGate licenseGate, string initialMessage = null)
        {
            _licenseGate = licenseGate ?? throw new ArgumentNullException("licenseGate");
            InitializeComponent();
            
            // Display initial message if provided
            if (!string.IsNullOrWhiteSpace(initialMessage))
            {
                ShowError(initialMessage);
            }
            
            // Ensure focus is set after window is fully loaded
            ContentRendered += (sender, args) =>
            {
                // Focus is set once the content has rendered, so that the text box can actually
                // take keyboard focus.
                TxtLicenseKey.Focus();
            };
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            await ActivateAsync();
        }

        private async System.Threading.Tasks.Task ActivateAsync()
        {
            string licenseKey = TxtLicenseKey.Text;
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ShowError("Enter your license key to activate PDF Form Editor.");
                return;
            }

            // Disabling the controls before the await stops a second click from starting a
            // parallel activation while the first is still pending.
            SetBusy(true);
            try
            {
                LicenseGateResult result = await _licenseGate.ActivateAsync(licenseKey);
                if (result.IsLicensed)
                {
                    // The owner reads this result. MainWindow.ShowActivationRequired treats true,
                    // together with a licensed gate, as a successful activation.
                    DialogResult = true;
                    Close();
                    return;
                }

                // The gate's own message is preferred, and the error code is mapped to friendly
                // text only when Message is null.
                ShowError(result.Message ?? LicenseMessages.GetFriendlyMessage(result.ErrorCode));
            }
            finally
            {
                // Runs whether ActivateAsync succeeds, fails or throws, so the controls are
                // re-enabled even on the path that has already closed the window.
                SetBusy(false);
            }
        }

        private void BtnBuy_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_licenseGate.Configuration.BuyUrl);
        }
        
        private void BtnRecover_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_licenseGate.Configuration.RecoverKeyUrl);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TxtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isFormatting)
                return;

            _isFormatting = true;
            try
            {
                string formatted = FormatLicenseKey(TxtLicenseKey.Text);
                // Reassigns only when formatting changed the text, so keystrokes that are already
                // well formed leave the caret where it is. A reformat moves the caret to the end,
                // even for an edit in the middle.
                if (!StringComparer.Ordinal.Equals(formatted, TxtLicenseKey.Text))
                {
                    TxtLicenseKey.Text = formatted;
                    TxtLicenseKey.CaretIndex = TxtLicenseKey.Text.Length;
                }
            }
            finally
            {
                _isFormatting = false;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased, and caps them at 25 characters, which is
        /// five groups of five. Example: "ab-c d12345xyz" becomes "ABCD12345XYZ", then
        /// "ABCD1-2345X-YZ".
        /// </summary>
        private static string FormatLicenseKey(string text)
        {
            var compact = new StringBuilder();
            foreach (char ch in (text ?? string.Empty).ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(ch))
                    compact.Append(ch);
            }

            var trimmed = compact.ToString();
            if (trimmed.Length > 25)
                trimmed = trimmed.Substring(0, 25);

            var formatted = new StringBuilder();
            for (int i = 0; i < trimmed.Length; i++)
            {
                // Inserts a dash before indices 5, 10, 15 and 20, so a full key is 29 characters
                // long.
                if (i > 0 && i % 5 == 0)
                    formatted.Append('-');
                formatted.Append(trimmed[i]);
            }

            return formatted.ToString();
        }

        private void SetBusy(bool isBusy)
        {
            TxtProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            BtnActivate.IsEnabled = !isBusy;
            BtnBuy.IsEnabled = !isBusy;
            BtnRecover.IsEnabled = !isBusy;
            BtnCancel.IsEnabled = !isBusy;
            TxtLicenseKey.IsEnabled = !isBusy;
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its registered handler instead
                // of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Any failure to launch falls back to showing the URL, so the user can open it by
                // hand.
                MessageBox.Show(url, "Open link", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
