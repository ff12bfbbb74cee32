/*
 * Builds per-product paths under the user's roaming application-data folder: a folder named after
 * the product that holds license.json, settings.json and errors.log. Only
 * EnsureAppDataFolderExistence touches the disk; the path getters create nothing, so writers such
 * as the error logger call it first. CreateDirectory does nothing when the folder already exists.
 */
using System;
using System.IO;

namespace PluginUtils
{
    public static class Utilities
    {
        public static string GetAppDataFolder(string product)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product);
        }

        public static void EnsureAppDataFolderExistence(string product)
        {
            Directory.CreateDirectory(GetAppDataFolder(product));
        }

        public static string GetLicensePath(string product)
        {
            return Path.Combine(GetAppDataFolder(product), "license.json");
        }

        public static string GetCustomSettingsPath(string product)
        {
            return Path.Combine(GetAppDataFolder(product), "settings.json");
        }

        public static string GetErrorLogPath(string product)
        {
            return Path.Combine(GetAppDataFolder(product), "errors.log");
        }
    }
}
