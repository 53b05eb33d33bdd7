using System;
using System.Windows;
using System.Windows.Threading;
using PdfFiller.LicenseSystem;
using PdfFiller.Views;

namespace PdfFiller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Access is checked again after every accepted dialog rather than trusting the dialog.
    /// Cancelling or closing the dialog shuts the app down. Exceptions from the license checks fall
    /// outside the try below.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var gate = LicenseGate.CreateDefault();
        var result = await gate.CheckAccessAsync();
        while (!result.IsLicensed)
        {
            var dialog = new ActivationWindow(gate, result.Message);
            var activation = dialog.ShowDialog();
            if (activation != true)
            {
                Shutdown();
                return;
            }

            result = await gate.CheckAccessAsync();
        }

        try
        {
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            // Show a friendly error and shut down the app gracefully instead of a hard crash
            MessageBox.Show(
                $"A fatal error occurred while starting the application:\n\n{ex.Message}",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Close any windows that may be partly open, then shut the app down cleanly
            foreach (Window window in Current.Windows)
                window.Close();

            // Ends the app after the error message when the main window fails to open.
            Shutdown();
        }
    }

    private void OnActivated(object sender, EventArgs e)
    {
        _ = Current.Dispatcher.BeginInvoke(
            (System.Action)delegate { },
            DispatcherPriority.DataBind);
    }
}
