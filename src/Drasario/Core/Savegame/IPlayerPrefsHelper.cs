/*
 * Reads and writes preferences by key. TryGetString uses out, while the float, int and bool
 * readers take ref, so callers must assign those variables before the call.
 */
namespace Drasario.Core.Savegame
{
    public interface IPlayerPrefsHelper
    {
        bool TryGetString(string key, out string value);
        bool TryGetFloat(string key, ref float value);
        bool TryGetInt(string key, ref int value);
        bool TryGetBool(string key, ref bool value);

        void SetString(string key, string value);
        void SetFloat(string key, float value);
        void SetInt(string key, int value);
        void SetBool(string key, bool value);
        void DeleteKey(string key);
        bool HasKey(string key);
        void ResetAll();
        void Save();
    }
}
