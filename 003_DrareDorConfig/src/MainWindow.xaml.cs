/*
 * Editing window for the stored configuration: Load copies the saved ConfigModel into the
 * controls, any edit enables Save, and SaveSettings checks the fields, makes sure an app
 * certificate exists, obtains a dynamic client id and writes a new ConfigModel. The model loaded
 * at startup stays in _configModel and supplies the certificate and dynamic client id that a save
 * carries over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MibeRen.Epic.Shared;
using NLog;

namespace DrareDor.Config
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Loaded once in Load and never replaced by a save, so carried-over values always come
        /// from the configuration read at startup.
        /// </summary>
        private ConfigModel _configModel;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            try
            {
                _configModel = ConfigHelper.LoadConfig();
                applicationKeyCtrl.Text = _configModel.ApplicationId;
                secretKeyCtrl.Text = _configModel.ApplicationKey;
                apiUrlCtrl.Text = _configModel.ServerUrl;
                organizationIdCtrl.Text = _configModel.OrganizationId;
                environmentCtrl.Text = _configModel.Environment;
                clientIdCtrl.Text = _configModel.ClientId;
                diagnosticsCtrl.IsChecked = _configModel.EnableDiagnostics;

            }
            catch (Exception e)
            {
                // A failed load is only logged; the window opens with the fields as the XAML
                // defines them.
                _logger.Warn(e, "Load");
            }

            // Handlers are attached only after the fields are filled, so populating them does not
            // enable Save or clear the message.
            applicationKeyCtrl.TextChanged += OnTextChange;
            secretKeyCtrl.TextChanged += OnTextChange;
            apiUrlCtrl.TextChanged += OnTextChange;
            organizationIdCtrl.TextChanged += OnTextChange;
            environmentCtrl.TextChanged += OnTextChange;
            clientIdCtrl.TextChanged += OnTextChange;
        }

        private void OnTextChange(object sender, TextChangedEventArgs e)
        {
            messageCtrl.Text = "";
            saveBtn.IsEnabled = true;
        }

        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            var serverUrl = apiUrlCtrl.Text;
            messageCtrl.Text = "";
            messageCtrl.Style = FindResource("infoStyle") as Style;

            // All six text fields must be non-empty before the certificate and client id steps
            // run.
            if (string.IsNullOrEmpty(serverUrl) ||
                string.IsNullOrEmpty(applicationKeyCtrl.Text) ||
                string.IsNullOrEmpty(secretKeyCtrl.Text) ||
                string.IsNullOrEmpty(organizationIdCtrl.Text) ||
                string.IsNullOrEmpty(environmentCtrl.Text) ||
                string.IsNullOrEmpty(clientIdCtrl.Text))
            {
                messageCtrl.Text = "Empty API URL, Application Key, Secret Key, organization id or environment";
                messageCtrl.Style = FindResource("errorStyle") as Style;
                return;
            }

            App.Initialize(_configModel!.AppCertificate);
            var newCertificateGenerated = false;
            // The certificate counts as valid only when the certificate manager returns one; then
            // the string stored in the loaded config is reused.
            var (appCert, isValid) = GetCertificate();
            if (!isValid)
            {
                _logger.Info("App certificate not available or expired. So, creating new certificate");
                appCert = InstallHelper.CreateAppCertificate();
                // True only when creation returned a non-empty certificate string; the flag is
                // passed to GetDynamicClientId below.
                newCertificateGenerated = !string.IsNullOrEmpty(appCert);
            }

            // Timeout, BleTimeout, LogoutDelay and MaxRetries come from constants, not from the
            // form, so every save writes 10, 10, 10 and 3.
            var config = new ConfigModel
            {
                ApplicationId = applicationKeyCtrl.Text,
                ApplicationKey = secretKeyCtrl.Text,
                ServerUrl = apiUrlCtrl.Text,
                OrganizationId = organizationIdCtrl.Text,
                Environment = environmentCtrl.Text,
                ClientId = clientIdCtrl.Text,
                Timeout = 10,
                BleTimeout = 10,
                LogoutDelay = 10,
                MaxRetries = 3,
                EnableDiagnostics = diagnosticsCtrl.IsChecked == true,
                DynamicClientId = _configModel.DynamicClientId,
                AppCertificate = appCert
            };

            // The dynamic client id copied from the old model is replaced by whatever
            // GetDynamicClientId returns for the new config.
            config.DynamicClientId = InstallHelper.GetDynamicClientId(config, newCertificateGenerated);

            // If IsValid fails nothing is saved and Save stays enabled, so the user can correct
            // the fields and retry.
            if (!config.IsValid())
            {
                MessageBox.Show("Please ensure that all fields are having valid values");
                return;
            }
            ConfigHelper.SaveConfig(config);
            messageCtrl.Text = "Settings saved.";
            saveBtn.IsEnabled = false;
        }

        /// <summary>
        /// Returns an empty string and false when there is no certificate manager or it has no
        /// certificate.
        /// </summary>
        private (string, bool) GetCertificate()
        {
            var cert = string.Empty;
            var isValid = false;
            if (App.GetCertificateManager()?.GetAppCertificate() != null)
            {
                cert = _configModel.AppCertificate;
                isValid = true;
                _logger.Info("GetCertificate AppCertificate available");

            }
            return (cert, isValid);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DiagnosticsChanged(object sender, RoutedEventArgs e)
        {
            saveBtn.IsEnabled = true;
        }

        /// <summary>
        /// Detaches the six TextChanged handlers that Load attached.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            applicationKeyCtrl.TextChanged -= OnTextChange;
            secretKeyCtrl.TextChanged -= OnTextChange;
            apiUrlCtrl.TextChanged -= OnTextChange;
            organizationIdCtrl.TextChanged -= OnTextChange;
            environmentCtrl.TextChanged -= OnTextChange;
            clientIdCtrl.TextChanged -= OnTextChange;
        }
    }
}
