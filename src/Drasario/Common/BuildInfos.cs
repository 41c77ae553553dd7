/*
 * Exposes a static, read-only BuildNumber over a private field that starts as an empty string.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class BuildInfos
    {
        private static string _buildNumber = "";
        public static string BuildNumber { get { return _buildNumber; } }
    }
}
