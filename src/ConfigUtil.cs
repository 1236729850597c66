using System;
using MinoTia.WSEventing;

namespace MinoTia.WSEventing
{
    class ConfigUtil
    {

        public static string GetSetting(string key)
        {
            return Minotia.Configuration.ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Returns setting as TimeSpan. Setting is in format hh:mm:ss or is the seconds in decimal. Like: 30
        /// </summary>
        public static TimeSpan GetTimespan(string key)
        {
            // A missing or empty setting gives TimeSpan.Zero.
            return GetTimespan(key, TimeSpan.FromSeconds(0));
        }

        /// <summary>
        /// Returns setting as TimeSpan. Setting is in format hh:mm:ss or is the seconds in decimal. Like: 30
        /// </summary>
        public static TimeSpan GetTimespan(string key, TimeSpan defaultValue)
        {
            string setting = GetSetting(key);
            if (string.IsNullOrEmpty(setting))
            {
                return defaultValue;
            }
            else
            {
                // "00:01:30" parses as 90 s; "2.5" is read as seconds, in any culture, and gives
                // 2.5 s. Bad text throws FormatException to the caller.
                if (setting.Contains(":"))
                {
                    return TimeSpan.Parse(setting);
                }
                else // just seconds
                {
                    return TimeSpan.FromSeconds(double.Parse(setting, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }


        /// <summary>
        /// Returns null when the key is absent, so callers can tell missing from empty.
        /// </summary>
        public static string GetSetting(System.Configuration.Configuration configuration, string key)
        {
            if (configuration.AppSettings.Settings[key] == null)
            {
                return null;
            }
            else
            {
                return configuration.AppSettings.Settings[key].Value;
            }
        }

        public static string GetSetting(System.Configuration.Configuration configuration, string key, string defaultValue)
        {
            string setting = GetSetting(configuration, key);

            if (setting == null)
            {
                return defaultValue;
            }
            else
            {
                return setting;
            }
        }

        public static int GetSetting(System.Configuration.Configuration configuration, string key, int defaultValue)
        {
            string setting = GetSetting(configuration, key);

            if (setting == null)
            {
                return defaultValue;
            }
            else
            {
                // Text that is not an integer, e.g. "10s", returns the default instead of
                // throwing.
                try
                {
                    return int.Parse(setting);
                }
                catch
                {
                    return defaultValue;
                }
            }
        }

    }
}
