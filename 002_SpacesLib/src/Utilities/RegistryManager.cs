using System;
using System.IO;
using Microsoft.Win32;
using log4net;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// Outlook add-in registry paths and reading string values from the registry.
    /// </summary>
    public static class RegistryManager
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(RegistryManager));

        public const string PacFileValueName = "PacFile";
        public const string ProxyValueName = "Proxy";
        public const string UseDefaultCredentialsValueName = "UseDefaultCredentials";

        public const string OutlookAddinSoftwarePath = @"Software\Microsoft\Office\Outlook\Addins";
        /// <summary>
        /// On 64-bit Windows, the 32-bit view of HKLM\Software is stored under Wow6432Node.
        /// </summary>
        public const string OutlookAddinSoftwarePathBitConverted = @"Software\Wow6432Node\Microsoft\Office\Outlook\Addins";
        public const string HFOAddinName = "Melbelix for Outlook";
        /// <summary>
        /// Get Outlook Addin registry path.
        /// </summary>
        public static string GetOutlookAddinPath(string addinName)
        {
            Logger.Debug("Entering GetOutlookAddinPath");

            string path = null;

            // Bitness comes from the current process's pointer size. A 32-bit process on 64-bit
            // Windows gets the Wow6432Node path.
            if (GlobalApplicationEvironment.Is32Bit)
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    path = Path.Combine(OutlookAddinSoftwarePathBitConverted, addinName);
                    Logger.Debug("GetOutlookAddinPath: 32-bit Office on 64-bit OS, path = " + path);
                }
                else
                {
                    path = Path.Combine(OutlookAddinSoftwarePath, addinName);
                    Logger.Debug("GetOutlookAddinPath: 32-bit Office on 32-bit OS, path = " + path);
                }
            }
            else
            {
                // A 64-bit process implies a 64-bit OS, so no OS check is needed here.
                path = Path.Combine(OutlookAddinSoftwarePath, addinName);
                Logger.Debug("GetOutlookAddinPath: 64-bit Office on 64-bit OS, path = " + path);
            }

            Logger.Debug("GetOutlookAddinPath: read pacfile = " + (path ?? "<null>"));
            return path;
        }

        /// <summary>
        /// Get Melbelix for Outlook Addin registry path.
        /// </summary>
        public static string GetHFOAddinPath()
        {
            return GetOutlookAddinPath(HFOAddinName);
        }

        /// <summary>
        /// Get value based on a root key, key path and value name.
        /// </summary>
        /// <param name="rootKey">Root key.</param>
        /// <param name="path">Registry path without the root key (e.g Software\Melbelix, Software\Microsoft\Office\Outlook\Addins\Melbelix.Connector.Outlook32).</param>
        /// <param name="valueName">String value name.</param>
        /// <returns>Registry value, or null if the key path or value name does not exist.</returns>
        public static string GetString(RegistryKey rootKey, string path, string valueName)
        {
            // Returns null when the key or value is missing. Any value type is converted with
            // ToString, so a DWORD of 1 gives "1" and a multi-string value gives its array type
            // name. The path is relative to rootKey, and OpenSubKey opens it read-only.
            object val;

            using (RegistryKey key = rootKey.OpenSubKey(path))
            {
                if (key == null)
                {
                    return null;
                }

                val = key.GetValue(valueName);
                key.Close();
            }

            if (val == null)
            {
                return null;
            }
            else
            {
                return val.ToString();
            }
        }
    }
}
