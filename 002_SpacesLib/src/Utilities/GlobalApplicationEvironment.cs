using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// A global application envirobment info of current application.
    /// </summary>
    public static class GlobalApplicationEvironment
    {
        /// <summary>
        /// Actual flag indicating if running on 32-bit envirobment.
        /// </summary>
        public static bool Is32Bit { get { return IntPtr.Size == 4; } }

        /// <summary>
        /// Actual flag indicating if running on 64-bit envirobment.
        /// </summary>
        public static bool Is64Bit { get { return IntPtr.Size == 8; } }
    }
}
