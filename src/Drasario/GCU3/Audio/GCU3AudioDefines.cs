/*
 * Maps each VolumeType to the path of an FMOD VCA and sets that VCA's volume. TryApplyVolume
 * resolves the path through GetVCAName, asks RuntimeManager for the VCA, and writes the level only
 * when the returned handle is valid.
 */
using FMODUnity;
using UnityEngine.Scripting;

namespace Drasario.GCU3.Audio
{
public static class GCU3AudioDefines
{
    public enum VolumeType
    {
        Sound3D,
        SoundUI,
        Music,

        RaceSound3D,
        RaceSoundUI,
        RaceMusic,
    }

    // Other
    public static readonly string VCA_NAME_SOUND_3D = "vca:/Other-3D-SFX-Volume";
    public static readonly string VCA_NAME_SOUND_UI = "vca:/Other-UI-SFX-Volume";
    public static readonly string VCA_NAME_MUSIC = "vca:/Other-Music-Volume";

    // In race
    public static readonly string VCA_NAME_RACE_SOUND_3D = "vca:/InRace-3D-SFX-Volume";
    public static readonly string VCA_NAME_RACE_SOUND_UI = "vca:/InRace-UI-SFX-Volume";
    public static readonly string VCA_NAME_RACE_MUSIC = "vca:/InRace-Radio-Volume";

    public static string GetVCAName(in VolumeType volumeType)
    {
        return volumeType switch
        {
            VolumeType.Sound3D => VCA_NAME_SOUND_3D,
            VolumeType.SoundUI => VCA_NAME_SOUND_UI,
            VolumeType.Music => VCA_NAME_MUSIC,
            VolumeType.RaceSound3D => VCA_NAME_RACE_SOUND_3D,
            VolumeType.RaceSoundUI => VCA_NAME_RACE_SOUND_UI,
            VolumeType.RaceMusic => VCA_NAME_RACE_MUSIC,
            _ => string.Empty
        };
    }

    public static bool TryApplyVolume(in VolumeType volumeType, in float newVolume)
    {
        var name = GetVCAName(in volumeType);
        // A value outside the six named members, such as an integer cast to VolumeType, maps to an
        // empty path, so the method returns false before FMOD is asked for anything.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        var vca = RuntimeManager.GetVCA(name);
        if (vca.isValid())
        {
            vca.setVolume(newVolume);
            return true;
        }

        return false;
    }
}
}
