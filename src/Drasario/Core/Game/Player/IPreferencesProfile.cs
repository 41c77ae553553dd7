/*
 * Player preferences: volumes for music, sound, UI sound and main-mode music, a speed unit, terms
 * acceptance and battery economy flags, and an event carrying a SpeedUnit.
 */
using System;

namespace Drasario.Core.Game.Player
{
    public interface IPreferencesProfile
    {
        float MusicVolume { get; set; }
        float SoundVolume { get; set; }
        float UISoundVolume { get; set; }
        float MainModeMusicVolume { get; set; }
        SpeedUnit SpeedUnitValue { get; set; }

        bool HasAcceptedTermsOfUse { get; set; }
        bool UseBatteryEconomy { get; set; }

        event Action<SpeedUnit> SpeedUnitChangedEvent;

        void Clear();
    }
}
