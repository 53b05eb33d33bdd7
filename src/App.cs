/*
 * Runs application startup: it takes the license endpoint from the command line, overlays values
 * from an optional config.json, and applies the saved language. It then builds the shared
 * LicenseGate from AppConfiguration.Current and shows the main window. The startup license check
 * runs last, through MainWindow. The static LicenseGate property is how windows created later,
 * such as MainWindow's parameterless constructor, reach the same gate.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Windows;
using PdfFiller.LicenseSystem;
using PdfFiller.Localization;
using PdfFiller.Views;

namespace PdfFiller
{
    public partial class App : Application
    {
        private const string ExternalConfigFileName = "config.json";

        /// <summary>
        /// Set once in OnStartup; it stays null until that point.
        /// </summary>
        public static LicenseGate LicenseGate { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Accepts "--license-endpoint <value>" anywhere in the arguments, and the last
            // occurrence wins. A flag given as the final argument has no value and is ignored, and
            // i++ skips over the consumed value.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (!string.Equals(e.Args[i], "--license-endpoint", StringComparison.OrdinalIgnoreCase) || i + 1 >= e.Args.Length)
                    continue;

                AppConfiguration.Current.LicenseEndpoint = e.Args[i + 1];
                i++;
            }

            // Runs after the command line is parsed, so a non-blank licenseEndpoint in config.json
            // replaces the value from the command line.
            LoadExternalLicenseConfig();
            AppLanguageManager.ApplySavedLanguage(force: true);

            // Must come after both overrides, because the gate is built from the configuration
            // values as they stand at this point.
            LicenseGate = LicenseGate.CreateDefault(AppConfiguration.Current.ProductId, AppConfiguration.Current.LicenseEndpoint, AppConfiguration.Current.CloseRegistrationOnUninstall);

            // Keep the application alive while modal dialogs open and close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Keep the license gate available for windows that need user-started activation.
            var mainWindow = new MainWindow(LicenseGate);
            MainWindow = mainWindow;
            // MainWindow is assigned before this mode is set, so closing that window ends the
            // application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            // Runs after Show, so that the activation dialog can use the visible main window as
            // its owner.
            await EnsureLicensedOnStartupAsync();
        }

        internal async Task EnsureLicensedOnStartupAsync()
        {

            // Does nothing when the main window is not PdfFiller.MainWindow.
            var mainWindow = MainWindow as PdfFiller.MainWindow;
            if (mainWindow == null)
                return;

            await mainWindow.EnsureLicensedOnStartupAsync();
        }

        /// <summary>
        /// Searches for config.json first in the parent of the base directory, then in the
        /// executing assembly's directory, then in the base directory itself. A missing file leaves
        /// the configuration as it is. Only licenseEndpoint and closeRegistrationOnUninstall are
        /// read.
        /// </summary>
        private static void LoadExternalLicenseConfig()
        {
            // Look for config.json in application startup directory (parent directory to bin)
            // Handle relative paths: "..\config.json" or "../config.json"
            string startupDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.GetFullPath(Path.Combine(startupDir, "..", ExternalConfigFileName));

            // Fallback: if first check fails, try directory of executing assembly
            if (!File.Exists(configPath))
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string executingDirectory = Path.GetDirectoryName(executingAssembly.Location);
                if (!string.IsNullOrWhiteSpace(executingDirectory))
                    configPath = Path.Combine(executingDirectory, ExternalConfigFileName);
            }

            // Fallback: if still not found in bin, check app base directory itself
            if (!File.Exists(configPath))
            {
                configPath = Path.GetFullPath(Path.Combine(startupDir, ExternalConfigFileName));
            }

            if (string.IsNullOrWhiteSpace(configPath))
                return;

            // Try multiple paths
            var pathsToTry = new[]
            {
                configPath,
                Path.GetFullPath(Path.Combine(startupDir, "..", ExternalConfigFileName)),
                Path.GetFullPath(Path.Combine(startupDir, ExternalConfigFileName))
            };
            
            // Uses the first candidate that exists. If none exists it falls back to configPath,
            // which the next check then rejects.
            string finalConfigPath = pathsToTry.FirstOrDefault(File.Exists) ?? configPath;

            if (!File.Exists(finalConfigPath))
                return;

            try
            {
                string json = File.ReadAllText(finalConfigPath);
                // A top-level JSON value that is not an object fails the cast and gives null,
                // which ends loading without a change.
                var values = new JavaScriptSerializer().DeserializeObject(json) as System.Collections.Generic.IDictionary<string, object>;
                if (values == null)
                    return;

                // A non-string value is converted with ToString, so a JSON number 5 becomes "5". A
                // blank value keeps the current endpoint.
                string licenseEndpoint = GetConfigString(values, "licenseEndpoint");
                if (!string.IsNullOrWhiteSpace(licenseEndpoint))
                    AppConfiguration.Current.LicenseEndpoint = licenseEndpoint;

                object closeRegistrationValue;
                // Only a JSON boolean is accepted; a string such as "true" is ignored.
                if (values.TryGetValue("closeRegistrationOnUninstall", out closeRegistrationValue) && closeRegistrationValue is bool)
                    AppConfiguration.Current.CloseRegistrationOnUninstall = (bool)closeRegistrationValue;

                DebugLog("Loaded optional license config from " + configPath);
            }
            catch (Exception ex)
            {
                // An unreadable file or malformed JSON is only logged, and any values applied
                // before the failure remain in effect.
                DebugLog("Unable to load optional license config: " + ex.Message);
            }
        }

        private static string GetConfigString(System.Collections.Generic.IDictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }

        private static void DebugLog(string message)
        {
            try
            {
                Debug.WriteLine("[PdfFormEditor] " + message);
            }
            catch
            {
                // Logging must never block app startup.
            }
        }
    }
}
