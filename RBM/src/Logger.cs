using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RBM
{
    public static class Logger
    {
        static string configPath = null;

        /// <summary>
        /// Gets the path to the configuration file
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                // Built lazily from the executing assembly's location, e.g. "RBM.exe" gives
                // "RBM.exe.config".
                if (string.IsNullOrEmpty(configPath))
                    configPath = $"{Assembly.GetExecutingAssembly().Location}.config";

                return configPath;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        /// <summary>
        /// Gets the application logger.
        /// </summary>
        public static ILog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Initializes the logger.
        /// </summary>
        public static void InitLogger()
        {
            var file = new FileInfo(ConfigPath);
            InitLogger(file);
        }
        
        /// <summary>
        /// Initializes the logger.
        /// </summary>
        /// <param name="file">The logger configuration.</param>
        private static void InitLogger(FileInfo file)
        {
            // ConfigureAndWatch reloads the configuration whenever the file changes, so rewriting
            // it in UpdateLevel also takes effect through the watcher.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(file);
        }

        /// <summary>
        /// Updates the logging level
        /// </summary>
        /// <param name="level">New logging level code</param>
        public static void UpdateLevel(int level)
        {
            try
            {                                                       
                XmlDocument xDoc = new XmlDocument();                

                xDoc.Load(ConfigPath);
                // Only the root logger's level is changed; other loggers keep their own levels.
                var node = xDoc.SelectSingleNode("configuration//log4net//root//level");
                node.Attributes["value"].Value = GetLoggingLevel(level) ;
                xDoc.Save(ConfigPath);

                InitLogger();
            }
            catch(Exception e)
            {
                Log.Error("Error occured during changing logging level." + e.Message);
            }
        }

        /// <summary>
        /// Translates logging level code into logging level string
        /// </summary>
        /// <param name="level">Logging level code</param>
        /// <returns>Name of logging level</returns>
        private static string GetLoggingLevel(int level)
        {
            // Codes outside 0 to 4 fall through to "OFF", turning logging off rather than raising
            // an error.
            string loggingLevel = "OFF";

            switch (level)
            {
                case 0:
                    loggingLevel = "OFF";
                    break;
                case 1:
                    loggingLevel = "ERROR";
                    break;
                case 2:
                    loggingLevel = "WARN";
                    break;
                case 3:
                    loggingLevel = "INFO";
                    break;
                case 4:
                    loggingLevel = "ALL";
                    break;
                default:
                    break;
            }

            return loggingLevel;
        }
    }
}
