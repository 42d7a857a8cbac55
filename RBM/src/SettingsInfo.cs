using System.ComponentModel;

namespace RBM
{
    /// <summary>
    /// Base of the objects the windows' text boxes bind to.
    /// </summary>
    public abstract class BindableInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, string name)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }

    /// <summary>
    /// The wizard's device fields and the Settings tab's values.
    /// </summary>
    public class SettingsInfo : BindableInfo
    {
        public static readonly SettingsInfo Instance = new SettingsInfo();

        private string _host = string.Empty;
        private string _community = string.Empty;
        private int _snmpTimeout;
        private int _snmpRetries;
        private int _pollingInterval;
        private string _warning = string.Empty;
        private string _critical = string.Empty;

        public string Host { get { return _host; } set { Set(ref _host, value, "Host"); } }

        public string Community { get { return _community; } set { Set(ref _community, value, "Community"); } }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int SNMPTimeout { get { return _snmpTimeout; } set { Set(ref _snmpTimeout, value, "SNMPTimeout"); } }

        public int SNMPRetries { get { return _snmpRetries; } set { Set(ref _snmpRetries, value, "SNMPRetries"); } }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int PollingInterval { get { return _pollingInterval; } set { Set(ref _pollingInterval, value, "PollingInterval"); } }

        /// <summary>
        /// Threshold percent as typed; empty when unset.
        /// </summary>
        public string Warning { get { return _warning; } set { Set(ref _warning, value, "Warning"); } }

        public string Critical { get { return _critical; } set { Set(ref _critical, value, "Critical"); } }
    }

    /// <summary>
    /// The SNMPv3 credential fields of the Credentials tab (Instance) and of the wizard
    /// (WizardInstance).
    /// </summary>
    public class SNMPV3CredentialInfo : BindableInfo
    {
        public static readonly SNMPV3CredentialInfo Instance = new SNMPV3CredentialInfo();
        public static readonly SNMPV3CredentialInfo WizardInstance = new SNMPV3CredentialInfo();

        private string _name = string.Empty;
        private string _username = string.Empty;
        private string _context = string.Empty;
        private string _authentication = string.Empty;
        private string _encryption = string.Empty;

        public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }

        public string Username { get { return _username; } set { Set(ref _username, value, "Username"); } }

        public string Context { get { return _context; } set { Set(ref _context, value, "Context"); } }

        /// <summary>
        /// The authentication password or key.
        /// </summary>
        public string Authentication { get { return _authentication; } set { Set(ref _authentication, value, "Authentication"); } }

        /// <summary>
        /// The privacy password or key.
        /// </summary>
        public string Encryption { get { return _encryption; } set { Set(ref _encryption, value, "Encryption"); } }
    }
}
