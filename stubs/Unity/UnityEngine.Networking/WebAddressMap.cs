// Stand-in setting for the Unity engine's web requests (UnityEngine.Networking.UnityWebRequest): not the engine; a
// map from a base address that the game names to a local one, applied when a request is sent, so that a run or a
// test can answer the game's servers from this machine while the game keeps naming its own. Filled from the
// environment variable DRASARIO_URL_MAP ("https://a.example=http://127.0.0.1:8080;https://b.example=...") and by
// a test's own call to Set.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class WebAddressMap
    {
        public const string EnvironmentVariable = "DRASARIO_URL_MAP";

        private static readonly Dictionary<string, string> s_Map = Load();

        /// <summary>Requests whose address starts with gameBase are sent to localBase instead.</summary>
        public static void Set(string gameBase, string localBase)
        {
            lock (s_Map) s_Map[gameBase.TrimEnd('/')] = localBase.TrimEnd('/');
        }

        /// <summary>The address a request for url is sent to: the longest mapped base that url starts with, replaced.</summary>
        public static string Apply(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string best = null;
            lock (s_Map)
            {
                foreach (string gameBase in s_Map.Keys)
                {
                    if (!url.StartsWith(gameBase, StringComparison.OrdinalIgnoreCase)) continue;
                    if (url.Length > gameBase.Length && "/?#".IndexOf(url[gameBase.Length]) < 0) continue;
                    if (best == null || gameBase.Length > best.Length) best = gameBase;
                }
                return best == null ? url : s_Map[best] + url.Substring(best.Length);
            }
        }

        private static Dictionary<string, string> Load()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string setting = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(setting)) return map;
            foreach (string entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int separator = entry.IndexOf('=');
                if (separator <= 0) continue;
                map[entry.Substring(0, separator).Trim().TrimEnd('/')] = entry.Substring(separator + 1).Trim().TrimEnd('/');
            }
            return map;
        }
    }
}
