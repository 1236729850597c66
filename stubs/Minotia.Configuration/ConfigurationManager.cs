// Stand-in for the Minotia.Configuration library, which can't be had here: the members the
// project calls, read from this program's own configuration file.
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace Minotia.Configuration
{
    /// <summary>
    /// Gives the running program's settings and configuration.
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// The app settings of this process.
        /// </summary>
        public static NameValueCollection AppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }

        /// <summary>
        /// The app settings of the current service configuration, by key; null for a missing key.
        /// </summary>
        public static NameValueCollection ServiceAppSettings
        {
            get
            {
                NameValueCollection settings = new NameValueCollection();
                foreach (KeyValueConfigurationElement element in GetCurrentServiceConfiguration().AppSettings.Settings)
                {
                    settings[element.Key] = element.Value;
                }
                return settings;
            }
        }

        /// <summary>
        /// The running program's own configuration; its FilePath names its config file.
        /// </summary>
        public static System.Configuration.Configuration GetCurrentServiceConfiguration()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
