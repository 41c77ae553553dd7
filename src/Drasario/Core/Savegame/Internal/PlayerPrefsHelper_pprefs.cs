/*
 * Stores typed values in Unity PlayerPrefs and keeps a running estimate of the bytes written,
 * under a dedicated key. Before each write, a setter adds the estimated size of a new entry to
 * that counter; string setters also add the change against the old value. The setter then saves
 * PlayerPrefs to disk at once. The counter is compared with a fixed ceiling only to log a warning
 * or an error, and it never blocks a write. Sizes are rough: strings count one unit per character,
 * ints and floats four, and bools one.
 */
using UnityEngine;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Savegame.Internal
{
    public sealed class PlayerPrefsHelper_pprefs : IPlayerPrefsHelper
    {
        /// <summary>
        /// PlayerPrefs key that holds the running size estimate. It is written with
        /// PlayerPrefs.SetInt directly, so its own size is not counted.
        /// </summary>
        private static readonly string STORAGE_KEY = "ED_STORAGE";
        private static readonly int MAX_STORAGE_BYTES = 512000;
        /// <summary>
        /// Integer arithmetic gives 512000 * 60 / 100 = 307200. The warning fires once the
        /// remaining room drops below this, which means once usage passes 204800.
        /// </summary>
        private static readonly int WARNING_STORAGE_BYTES = MAX_STORAGE_BYTES * 60 / 100;

        public bool TryGetString(string key, out string value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetString(key);
                // A key that exists but holds only whitespace or an empty string is reported as
                // absent, even though value still receives the stored text.
                return !value.IsNullOrWhiteSpace();
            }

            value = "";
            return false;
        }

        /// <summary>
        /// Leaves value unchanged when the key is missing, so a caller can set a default before the
        /// call.
        /// </summary>
        public bool TryGetFloat(string key, ref float value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetFloat(key);
                return true;
            }

            return false;
        }

        public bool TryGetInt(string key, ref int value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetInt(key);
                return true;
            }
            return false;
        }

        public bool TryGetBool(string key, ref bool value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                // Bools are stored as ints, and any non-zero stored int reads back as true.
                value = PlayerPrefs.GetInt(key) == 0 ? false : true;
                return true;
            }
            return false;
        }

        public void SetString(string key, string value)
        {
            if (!HasKey(key))
            {
                // New key: the counter grows by the key length plus the value length.
                UpdateStorageSize(this.ComputeStorageSize(key) + this.ComputeStorageSize(value));
            }
            else
            {
                // Existing key: adds the key length plus the new value length, minus the stored
                // string's length. For example, key "name" (4) overwriting "Bob" (3) with "Alice"
                // (5) adds 4 + 5 - 3 = 6.
                UpdateStorageSize(this.ComputeStorageSize(key) + this.ComputeStorageSize(value) - this.ComputeStorageSize(PlayerPrefs.GetString(key)));
            }

            PlayerPrefs.SetString(key, value);
            // Flushes to disk on every set. This is also what persists the counter written by
            // UpdateStorageSize just before.
            PlayerPrefs.Save();
        }

        public void SetFloat(string key, float value)
        {
            // Numeric and bool setters count size only for a new key. Overwriting leaves the
            // counter as it was, because these sizes are fixed.
            if (!HasKey(key))
            {
                UpdateStorageSize(this.ComputeStorageSize(key) + this.ComputeStorageSize(value));
            }
            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
        }

        public void SetInt(string key, int value)
        {
            if (!HasKey(key))
            {
                UpdateStorageSize(this.ComputeStorageSize(key) + this.ComputeStorageSize(value));
            }
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
        }

        public void SetBool(string key, bool value)
        {
            if (!HasKey(key))
            {
                UpdateStorageSize(this.ComputeStorageSize(key) + this.ComputeStorageSize(value));
            }
            PlayerPrefs.SetInt(key, value == false ? 0 : 1);
            PlayerPrefs.Save();
        }

        public void DeleteKey(string key)
        {
            if (HasKey(key))
            {
                PlayerPrefs.DeleteKey(key);
            }
        }

        public bool HasKey(string key)
        {
            return PlayerPrefs.HasKey(key);
        }

        public void ResetAll()
        {
            // Also wipes the size counter, since it lives in PlayerPrefs like everything else.
            PlayerPrefs.DeleteAll();
        }

        /// <summary>
        /// Left empty because every setter already calls PlayerPrefs.Save.
        /// </summary>
        public void Save()
        {
        }

        /// <summary>
        /// Reads the counter (0 when missing), adds the delta and writes it back without saving.
        /// Messages are logged only for positive deltas. For example, 300000 plus 1000 gives
        /// 301000, which leaves 211000, below 307200, so a warning is logged. A total above 512000
        /// logs an error instead.
        /// </summary>
        private void UpdateStorageSize(int bytesCount)
        {
            int bytes = 0;
            this.TryGetInt(STORAGE_KEY, ref bytes);
            bytes += bytesCount;

            if (bytesCount > 0 && bytes > MAX_STORAGE_BYTES)
            {
                Logger.LogError("PlayerPrefsHelper", "You have reach the limit size of player prefs : " + bytes + " / " + MAX_STORAGE_BYTES + ". Your data may not be saved correctly.");
            }
            else if (bytesCount > 0 && MAX_STORAGE_BYTES - bytes < WARNING_STORAGE_BYTES)
            {
                Logger.LogWarning("PlayerPrefsHelper", "Be careful, you're approaching the size limit of player prefs : " + bytes + " / " + MAX_STORAGE_BYTES);
            }

            PlayerPrefs.SetInt(STORAGE_KEY, bytes);
        }

        private int ComputeStorageSize(object data)
        {
            // GetType throws on a null reference, so a null string passed to SetString fails here
            // before anything is stored.
            System.Type dataType = data.GetType();

            if (dataType == typeof(int))
            {
                return sizeof(int);
            }
            else if (dataType == typeof(float))
            {
                return sizeof(float);
            }
            else if (dataType == typeof(bool))
            {
                return sizeof(byte);
            }
            else if (dataType == typeof(string))
            {
                // Counts UTF-16 characters, not encoded bytes.
                return ((string)data).Length;
            }
            else
            {
                // Any other type logs an error and counts as zero.
                Logger.LogError("PlayerPrefsHelper", "The type " + dataType + " is not handled by the PlayerPrefs.");
            }

            return 0;
        }
    }
}
