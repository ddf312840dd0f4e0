using System.IO;
using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// Configuration folders and files paths.
    /// </summary>
    public static class ConfigurationPaths
    {
        /// <summary>
        /// Folder name under the common application data folder. All the paths below derive from
        /// it, so changing it moves every one of them.
        /// </summary>
        public const string CompanyName = "Melbelix";
        public const string ExpressApplicationName = "Express";

        /// <summary>
        /// File name only. It is combined with ExpressApplicationData to give
        /// ExpressProxyConfigurationFile.
        /// </summary>
        public const string ProxyConfigurationFileName = "proxy.json";

        /// <summary>
        /// Company ProgramData path (e.g %ProgramData%\Melbelix).
        /// </summary>
        public static readonly string CompanyApplicationData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName);
        
        /// <summary>
        /// Express ApplicationData path (e.g %ProgramData%\Melbelix\Express).
        /// </summary>
        public static readonly string ExpressApplicationData = Path.Combine(CompanyApplicationData, ExpressApplicationName);

        /// <summary>
        /// Express ProxyConfigurationFile file path (e.g %ProgramData%\Melbelix\Express\proxy.json).
        /// </summary>
        public static readonly string ExpressProxyConfigurationFile = Path.Combine(ExpressApplicationData, ProxyConfigurationFileName);
    }
}
