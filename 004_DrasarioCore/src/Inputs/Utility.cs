using System;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// System facts the input manager reports along with the device model.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The operating system's name and version, e.g. "Microsoft Windows NT 10.0.19045.0".
        /// </summary>
        public static string GetWindowsVersion()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}
