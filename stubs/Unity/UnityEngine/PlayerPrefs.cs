// Stand-in for the Unity engine (UnityEngine.PlayerPrefs): not the engine; the preferences are kept in a JSON file
// under Application.persistentDataPath (PlayerPrefs.json), written on Save and on quit.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        /// <summary>
        /// Every access takes this lock, so the stub can be called from any thread. Unity's
        /// PlayerPrefs throws when called from a thread other than the main thread.
        /// </summary>
        static readonly object s_Lock = new object();
        static bool s_Hooked;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        JObject o = JObject.Parse(File.ReadAllText(FilePath));
                        foreach (var p in o)
                        {
                            switch (p.Value.Type)
                            {
                                case JTokenType.Integer: s_Values[p.Key] = (int)(long)p.Value; break;
                                case JTokenType.Float: s_Values[p.Key] = (float)(double)p.Value; break;
                                default: s_Values[p.Key] = (string)p.Value; break;
                            }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                if (!s_Hooked) { s_Hooked = true; Application.quitting += Save; }
                return s_Values;
            }
        }

        static void Set(string key, object value) { lock (s_Lock) Values[key] = value; }
        static T Get<T>(string key, T defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => Get(key, 0);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Values.Remove(key); }
        public static void DeleteAll() { lock (s_Lock) Values.Clear(); }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null) return;
                try
                {
                    var o = new JObject();
                    foreach (var kv in s_Values) o[kv.Key] = JToken.FromObject(kv.Value);
                    File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
            }
        }

        /// <summary>Forgets the values in memory so they are read again from the file (stand-in only).</summary>
        internal static void Reload() { lock (s_Lock) s_Values = null; }
    }
}
