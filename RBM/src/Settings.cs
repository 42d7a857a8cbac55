/*
 * Holds program-wide settings in static properties. The static constructor sets defaults and then
 * overlays whatever Settings.xml holds, so the first touch of any member loads the file.
 * CheckLoadSettings and SaveSettings pass every value through the generic Read and the untyped
 * Write, both using the invariant culture. Each setting is kept as an attribute of the root
 * element, and each viewed tab as a "Tab" child. Autostart is kept outside the file, in the
 * current user's Run registry key, and is read or written on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace RBM
{
    /// <summary>
    /// The program's settings, kept in Settings.xml in the user's application data. They are
    /// loaded on first use and saved by SaveSettings.
    /// </summary>
    public static class Settings
    {
        private const string FileName = "Settings.xml";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly Dictionary<string, DateTime> _tabsViewed = new Dictionary<string, DateTime>();
        private static int _loggingLevel = 1;

        static Settings()
        {
            PollInterval = 5000;
            SNMPTimeout = 2500;
            SNMPRetries = 1;
            ThreadsCount = 4;
            GroupingLimit = 10;
            DataLimit = 100;
            TimeLimit = 10;
            WarningThreshold = "70";
            ErrorThreshold = "90";
            RestoreWindowLoc = true;
            WindowX = WindowY = 200;
            ShowTrayNotifications = true;
            // Runs after every default is set, so a value the file lacks keeps its default. An
            // exception here, such as from a malformed file, fails the type's static
            // initialisation, and every later use of Settings then throws
            // TypeInitializationException.
            CheckLoadSettings();
        }

        internal static string DataFolder
        {
            // Per-user local (not roaming) application data. The path is computed on each access,
            // and SaveSettings creates the folder if it is absent.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam", "RBM"); }
        }

        /// <summary>
        /// Milliseconds between two polls of a task.
        /// </summary>
        public static int PollInterval { get; set; }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public static int SNMPTimeout { get; set; }

        public static int SNMPRetries { get; set; }

        /// <summary>
        /// How many polls and how many stat updates run at once.
        /// </summary>
        public static byte ThreadsCount { get; set; }

        /// <summary>
        /// How many interfaces of one host and credential share one poll request.
        /// </summary>
        public static byte GroupingLimit { get; set; }

        /// <summary>
        /// Default chart limits: data points a plot, and minutes.
        /// </summary>
        public static int DataLimit { get; set; }

        public static int TimeLimit { get; set; }

        /// <summary>
        /// Default thresholds in percent, as the wizard shows them.
        /// </summary>
        public static string WarningThreshold { get; set; }

        public static string ErrorThreshold { get; set; }

        public static bool RestoreWindowLoc { get; set; }

        public static int WindowX { get; set; }

        public static int WindowY { get; set; }

        public static bool ShowDebugWindowOnError { get; set; }

        public static bool ShowTrayNotifications { get; set; }

        public static bool SoftwareGraphicsOverride { get; set; }

        /// <summary>
        /// A TraceLevel index; a change rewrites the logging configuration's root level.
        /// </summary>
        public static int LoggingLevel
        {
            get { return _loggingLevel; }
            set
            {
                // Logger.UpdateLevel runs only on an actual change, so setting the same level
                // again does not rewrite the logging configuration.
                if (_loggingLevel != value)
                {
                    _loggingLevel = value;
                    Logger.UpdateLevel(value);
                }
            }
        }

        /// <summary>
        /// The program's entry in the user's Windows Run key.
        /// </summary>
        public static bool Autostart
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // OpenSubKey opens the key read-only and gives null when the Run key is
                    // missing, which reads as off. Only the value's presence matters, not the path
                    // it holds.
                    return key != null && key.GetValue(App.ApplicationName) != null;
                }
            }
            set
            {
                // CreateSubKey opens the key writable, creating it if missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value)
                    {
                        // The assembly path is quoted so a path containing spaces is run as one
                        // command.
                        key.SetValue(App.ApplicationName, "\"" + typeof(Settings).Assembly.Location + "\"");
                    }
                    else
                    {
                        // The false argument makes deleting an absent value a no-op instead of an
                        // exception.
                        key.DeleteValue(App.ApplicationName, false);
                    }
                }
            }
        }

        public static void MarkTabAsViewed(string tabName)
        {
            // The indexer adds or overwrites, so each tab name keeps only its latest viewing time.
            _tabsViewed[tabName] = DateTime.Now;
        }

        /// <summary>
        /// DateTime.MinValue for a tab never viewed.
        /// </summary>
        public static DateTime DateTabLastViewed(string tabName)
        {
            DateTime viewed;
            return _tabsViewed.TryGetValue(tabName, out viewed) ? viewed : DateTime.MinValue;
        }

        /// <summary>
        /// Reads the saved settings when the file exists; values it lacks keep their defaults.
        /// </summary>
        public static void CheckLoadSettings()
        {
            string path = Path.Combine(DataFolder, FileName);
            if (!File.Exists(path))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources the file refers to are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            PollInterval = Read(root, "PollInterval", PollInterval);
            SNMPTimeout = Read(root, "SNMPTimeout", SNMPTimeout);
            SNMPRetries = Read(root, "SNMPRetries", SNMPRetries);
            // Read's type comes from the current value, so this converts to byte. "300" throws
            // OverflowException, and a non-number throws FormatException.
            ThreadsCount = Read(root, "ThreadsCount", ThreadsCount);
            GroupingLimit = Read(root, "GroupingLimit", GroupingLimit);
            DataLimit = Read(root, "DataLimit", DataLimit);
            TimeLimit = Read(root, "TimeLimit", TimeLimit);
            WarningThreshold = Read(root, "WarningThreshold", WarningThreshold);
            ErrorThreshold = Read(root, "ErrorThreshold", ErrorThreshold);
            RestoreWindowLoc = Read(root, "RestoreWindowLoc", RestoreWindowLoc);
            WindowX = Read(root, "WindowX", WindowX);
            WindowY = Read(root, "WindowY", WindowY);
            ShowDebugWindowOnError = Read(root, "ShowDebugWindowOnError", ShowDebugWindowOnError);
            ShowTrayNotifications = Read(root, "ShowTrayNotifications", ShowTrayNotifications);
            SoftwareGraphicsOverride = Read(root, "SoftwareGraphicsOverride", SoftwareGraphicsOverride);
            // Loaded into the field, not through LoggingLevel, so Logger.UpdateLevel is not called
            // at load.
            _loggingLevel = Read(root, "LoggingLevel", _loggingLevel);
            foreach (XmlElement tab in root.SelectNodes("Tab"))
            {
                // A repeated Name keeps the last one read. RoundtripKind with the "o" text that
                // SaveSettings writes gives back the saved local time. A missing or malformed
                // Viewed throws.
                _tabsViewed[tab.GetAttribute("Name")] = DateTime.Parse(tab.GetAttribute("Viewed"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        public static void SaveSettings()
        {
            XmlDocument doc = new XmlDocument();
            // Read does not check the root's name, only its attributes and Tab children.
            XmlElement root = doc.CreateElement("Settings");
            doc.AppendChild(root);
            Write(root, "PollInterval", PollInterval);
            Write(root, "SNMPTimeout", SNMPTimeout);
            Write(root, "SNMPRetries", SNMPRetries);
            Write(root, "ThreadsCount", ThreadsCount);
            Write(root, "GroupingLimit", GroupingLimit);
            Write(root, "DataLimit", DataLimit);
            Write(root, "TimeLimit", TimeLimit);
            Write(root, "WarningThreshold", WarningThreshold);
            Write(root, "ErrorThreshold", ErrorThreshold);
            Write(root, "RestoreWindowLoc", RestoreWindowLoc);
            Write(root, "WindowX", WindowX);
            Write(root, "WindowY", WindowY);
            Write(root, "ShowDebugWindowOnError", ShowDebugWindowOnError);
            Write(root, "ShowTrayNotifications", ShowTrayNotifications);
            Write(root, "SoftwareGraphicsOverride", SoftwareGraphicsOverride);
            Write(root, "LoggingLevel", _loggingLevel);
            foreach (KeyValuePair<string, DateTime> tab in _tabsViewed)
            {
                XmlElement element = doc.CreateElement("Tab");
                XmlHelper.SetAttribute(doc, element, "Name", tab.Key);
                XmlHelper.SetAttribute(doc, element, "Viewed", tab.Value.ToString("o", CultureInfo.InvariantCulture));
                root.AppendChild(element);
            }

            // CreateDirectory does nothing when the folder exists. It must come before Save, which
            // fails when the folder is missing.
            Directory.CreateDirectory(DataFolder);
            // Every setting and tab is written afresh, replacing the whole file.
            doc.Save(Path.Combine(DataFolder, FileName));
        }

        private static T Read<T>(XmlElement root, string name, T current)
        {
            string value = root.GetAttribute(name);
            // Absent and empty attributes are treated alike. A text setting saved as an empty
            // string, such as WarningThreshold, therefore loads back as its current value: the
            // default, when called from the static constructor.
            return value.Length == 0 ? current : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private static void Write(XmlElement root, string name, object value)
        {
            // Convert.ToString with the invariant culture writes ints as plain digits and bools as
            // "True" or "False", the forms Convert.ChangeType reads back.
            XmlHelper.SetAttribute(root.OwnerDocument, root, name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
