using System;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A dotted version number (major.minor.patch, then an optional build), as the application and
    /// the input library report it and as the server compares it.
    /// </summary>
    [Serializable]
    public sealed class VersionInfo
    {
        public int major;
        public int minor;
        public int patch;
        public int build;

        public VersionInfo()
        {
        }

        public VersionInfo(int major, int minor, int patch, int build = 0)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.build = build;
        }

        /// <summary>
        /// The application's version (Application.version).
        /// </summary>
        public static VersionInfo ApplicationVersion()
        {
            return Parse(Application.version);
        }

        /// <summary>
        /// The version of the input library: the version of the assembly it is built in.
        /// </summary>
        public static VersionInfo DrasarioInputVersion()
        {
            Version version = typeof(VersionInfo).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            return new VersionInfo(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>
        /// Reads "1.2.3" or "1.2.3.4"; a missing or non-numeric part counts as 0.
        /// </summary>
        public static VersionInfo Parse(string text)
        {
            var result = new VersionInfo();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            string[] parts = text.Split('.');
            int.TryParse(parts.Length > 0 ? parts[0] : null, out result.major);
            int.TryParse(parts.Length > 1 ? parts[1] : null, out result.minor);
            int.TryParse(parts.Length > 2 ? parts[2] : null, out result.patch);
            int.TryParse(parts.Length > 3 ? parts[3] : null, out result.build);
            return result;
        }

        /// <summary>
        /// "major.minor.patch".
        /// </summary>
        public string ToShortString()
        {
            return $"{major}.{minor}.{patch}";
        }

        public override string ToString()
        {
            return $"{major}.{minor}.{patch}.{build}";
        }
    }
}
