/*
 * Holds the connection and runtime settings for the shared library as a bindable object that
 * Newtonsoft.Json can fill from or write to a configuration document. Each property keeps its
 * value in a private backing field. Every notifying setter stores the value and then raises
 * PropertyChanged with the property's name, even when the new value equals the old one. IsValid
 * reports whether the six required text settings are all present.
 */
using System;
using System.ComponentModel;
using MibeRen.Epic.Shared;
using Newtonsoft.Json;

namespace MibeRen.Epic.Shared
{
    public class ConfigModel :INotifyPropertyChanged
    {
        private string _applicationId;
        private string _applicationKey;
        private string _serverUrl;
        private string _companyHostName;
        private string _organizationId;
        private string _environment;
        private string _clientId;
        private uint _timeout;
        private int _bletimeout;
        private uint _maxRetries;
        private uint _logoutDelay;
        private string _deviceType;
        private bool _enableDiagnostics;
        private string _dynamicClientId;
        private string _appCertificate;
        private string _logDir;

        /// <summary>
        /// The JSON key differs from the property name: ApplicationId is read from and written to
        /// "ApplicationKey", so a document's "ApplicationKey" entry lands here, not in the
        /// ApplicationKey property.
        /// </summary>
        [JsonProperty("ApplicationKey")]
        public string ApplicationId
        {
            get { return _applicationId; }
            set
            {
                _applicationId = value;
                // The string passed must match the property name exactly, so renaming a property
                // means updating its literal too, or bound listeners stop seeing changes.
                OnPropertyChanged("ApplicationId");
            }
        }

        /// <summary>
        /// ApplicationKey maps to the JSON key "SecretKey"; the JSON name "ApplicationKey" belongs
        /// to ApplicationId above.
        /// </summary>
        [JsonProperty("SecretKey")]
        public string ApplicationKey
        {
            get { return _applicationKey; }
            set
            {
                _applicationKey = value;
                OnPropertyChanged("ApplicationKey");
            }
        }

        /// <summary>
        /// ServerUrl maps to the JSON key "LaunchUrl".
        /// </summary>
        [JsonProperty("LaunchUrl")]
        public string ServerUrl
        {
            get { return _serverUrl; }
            set
            {
                _serverUrl = value;
                OnPropertyChanged("ServerUrl");
            }
        }

        [JsonProperty("CompanyHostName")]
        public string CompanyHostName
        {
            get { return _companyHostName; }
            set
            {
                _companyHostName = value;
                OnPropertyChanged("CompanyHostName");
            }
        }

        /// <summary>
        /// With no JsonProperty attribute, Newtonsoft uses the property name itself,
        /// "OrganizationId", as the key; the same holds for the other unattributed properties.
        /// </summary>
        public string OrganizationId
        {
            get { return _organizationId; }
            set
            {
                _organizationId = value;
                OnPropertyChanged("OrganizationId");
            }
        }

        /// <summary>
        /// Environment maps to the JSON key "EpicEnvironment".
        /// </summary>
        [JsonProperty("EpicEnvironment")]
        public string Environment
        {
            get { return _environment; }
            set
            {
                _environment = value;
                OnPropertyChanged("Environment");
            }
        }

        public string ClientId
        {
            get { return _clientId; }
            set
            {
                _clientId = value;
                OnPropertyChanged("ClientId");
            }
        }


        public uint Timeout
        {
            get { return _timeout; }
            set
            {
                _timeout = value;
                OnPropertyChanged("Timeout");
            }
        }

        /// <summary>
        /// Timeout, MaxRetries and LogoutDelay are uint and cannot hold negative values, but
        /// BleTimeout is a signed int, so negative values are accepted here.
        /// </summary>
        public int BleTimeout
        {
            get { return _bletimeout; }
            set
            {
                _bletimeout = value;
                OnPropertyChanged("BleTimeout");
            }
        }

        public uint MaxRetries
        {
            get { return _maxRetries; }
            set
            {
                _maxRetries = value;
                OnPropertyChanged("MaxRetries");
            }
        }

        public uint LogoutDelay
        {
            get { return _logoutDelay; }
            set
            {
                _logoutDelay = value;
                OnPropertyChanged("LogoutDelay");
            }
        }
        /// <summary>
        /// Workflow is an auto-property, so assigning it raises no PropertyChanged event and bound
        /// listeners are not told of the change.
        /// </summary>
        public EpicWorkflow Workflow { get; set; }

        public string DeviceType
        {
            get { return _deviceType; }
            set
            {
                _deviceType = value;
                OnPropertyChanged("DeviceType");
            }
        }
        public bool EnableDiagnostics
        {
            get { return _enableDiagnostics; }
            set
            {
                _enableDiagnostics = value;
                OnPropertyChanged("EnableDiagnostics");
            }
        }
        public string DynamicClientId
        {
            get { return _dynamicClientId; }
            set
            {
                _dynamicClientId = value;
                OnPropertyChanged("DynamicClientId");
            }
        }

        public string AppCertificate
        {
            get { return _appCertificate; }
            set
            {
                _appCertificate = value;
                OnPropertyChanged("AppCertificate");
            }
        }

        public string LogDir
        {
            get { return _logDir; }
            set
            {
                _logDir = value;
                OnPropertyChanged("LogDir");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call means raising the event with no subscribers does nothing
            // instead of throwing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when ApplicationId, ApplicationKey, ServerUrl, ClientId, Environment
        /// and OrganizationId are all non-null and non-empty. A whitespace-only value such as " "
        /// still passes, and the numeric, boolean and other text settings are not checked. For
        /// example, a config with every field set except ClientId, which is "", returns false.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(ApplicationId) ||
                string.IsNullOrEmpty(ApplicationKey) ||
                string.IsNullOrEmpty(ServerUrl)  ||
                string.IsNullOrEmpty(ClientId) ||
                string.IsNullOrEmpty(Environment) ||
                  string.IsNullOrEmpty(OrganizationId))
            {
                return false;
            }

            return true;
        }
    }
}
