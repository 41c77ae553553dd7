/*
 * Player profile contract: language, IsSigned check, debug flag, preferences, and a reset through
 * Clear.
 */
namespace Drasario.Core.Game.Player
{
	public interface IBasePlayerProfile
    {
        string Language { get; set; }
        bool IsSigned();
        bool DebugLog { get; }

        IPreferencesProfile PreferencesProfile { get; }

        void Clear();  
    }
}
