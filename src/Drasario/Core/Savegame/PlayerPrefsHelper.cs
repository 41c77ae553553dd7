/*
 * Static facade over a PlayerPrefs-backed helper owned by the singleton instance. Each static call
 * goes through Instance to the inner helper, which is created in OnEnable and cleared in
 * OnNullify. While the helper is null, setters do nothing and getters return false, leaving ref
 * values unchanged.
 */
using UnityEngine;
using Drasario.Core.Savegame.Internal;

namespace Drasario.Core.Savegame
{
    public sealed class PlayerPrefsHelper : TrueSingleton<PlayerPrefsHelper>
    {
        private IPlayerPrefsHelper _internal;

        public static void DeleteKey(string key)
        {
            Instance._internal?.DeleteKey(key);
        }

        public static bool HasKey(string key)
        {
            // The null-conditional call plus "?? false" turns a missing inner helper into "key
            // absent".
            return Instance._internal?.HasKey(key) ?? false;
        }

        public static void ResetAll()
        {
            Instance._internal?.ResetAll();
        }

        public static void SetBool(string key, bool value)
        {
            Instance._internal?.SetBool(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            Instance._internal?.SetFloat(key, value);
        }

        public static void SetInt(string key, int value)
        {
            Instance._internal?.SetInt(key, value);
        }

        public static void SetString(string key, string value)
        {
            Instance._internal?.SetString(key, value);
        }

        public static bool TryGetBool(string key, ref bool value)
        {
            return Instance._internal?.TryGetBool(key, ref value) ?? false;
        }
        public static bool TryGetFloat(string key, ref float value)
        {
            return Instance._internal?.TryGetFloat(key, ref value) ?? false;
        }

        public static bool TryGetInt(string key, ref int value)
        {
            return Instance._internal?.TryGetInt(key, ref value) ?? false;
        }

        public static bool TryGetString(string key, out string value)
        {
            // Written out instead of using "?." because an out parameter must be assigned on every
            // path. Without a helper, it becomes an empty string.
            if (Instance._internal != null)
            {
                return Instance._internal.TryGetString(key, out value);
            }
            value = string.Empty;
            return false;
        }

        public static void Save()
        {
            // The default helper already saves on every set, so this call has no effect with it.
            Instance._internal?.Save();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The inner helper exists only from enable onward. Calls made before that return the
            // defaults above.
            InstantiateInternal();
        }

        protected override void OnNullify()
        {
            this._internal = null;
            base.OnNullify();
        }

        private void InstantiateInternal()
        {
            _internal = new PlayerPrefsHelper_pprefs();
        }
    }
}
