/*
 * Maps each Platform value to its scripting define symbol name. It offers one property per
 * platform and a lookup that tolerates platforms missing from the table.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Drasario.Core.Platforms
{
    public static class PlatformDefines
    {
        private static readonly Dictionary<Platform, string> DEFINES = new Dictionary<Platform, string>()
        {
            {Platform.PC, "DRASARIO_PC"},
            {Platform.IOS, "DRASARIO_IOS"},
            {Platform.Android, "DRASARIO_ANDROID"},
            {Platform.PS4, "DRASARIO_PS4"},
            {Platform.PS5, "DRASARIO_PS5"},
            {Platform.XboxOne, "DRASARIO_XBOXONE"},
            {Platform.XboxSeries, "DRASARIO_XBOXSERIES"},
            {Platform.Switch, "DRASARIO_SWITCH"},
            {Platform.Switch2, "DRASARIO_SWITCH2"},
            {Platform.AppleTV, "DRASARIO_APPLETV"},
        };

        /// <summary>
        /// These properties index the dictionary directly, so each needs its key present in
        /// DEFINES. Without the key, the property throws KeyNotFoundException.
        /// </summary>
        public static string PC => DEFINES[Platform.PC];
        public static string IOS => DEFINES[Platform.IOS];
        public static string Android => DEFINES[Platform.Android];
        public static string PS4 => DEFINES[Platform.PS4];
        public static string PS5 => DEFINES[Platform.PS5];
        public static string XboxOne => DEFINES[Platform.XboxOne];
        public static string XboxSeries => DEFINES[Platform.XboxSeries];
        public static string Switch => DEFINES[Platform.Switch];
        public static string Switch2 => DEFINES[Platform.Switch2];
        public static string AppleTV => DEFINES[Platform.AppleTV];

        public static string GetPlatformDefine(Platform platform)
        {
            if (DEFINES.ContainsKey(platform))
            {
                return DEFINES[platform];
            }

            // Unlike the properties, a platform with no entry yields an empty string instead of an
            // exception.
            return "";
        }
    }
}
