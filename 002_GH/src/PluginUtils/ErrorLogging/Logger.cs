/*
 * Appends an exception's full text to the product's errors.log, prefixed by the local round-trip
 * timestamp and the version; the folder is ensured first, as AppendAllText does not create it.
 */
using System;
using System.IO;

namespace PluginUtils.ErrorLogging
{
    public static class Logger
    {
        public static void LogError(Exception e, string product, int version)
        {
            Utilities.EnsureAppDataFolderExistence(product);
            File.AppendAllText(Utilities.GetErrorLogPath(product),
                DateTime.Now.ToString("O") + " version " + version + Environment.NewLine + e + Environment.NewLine);
        }
    }
}
