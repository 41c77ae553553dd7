/*
 * Marker attribute with no members, placed on sound path strings such as
 * SoundPlayerFMOD._soundRef.
 */
using UnityEngine;

namespace Drasario.Core.Audio.FMOD
{
    public class SoundRefAttribute: PropertyAttribute
    {
    }
}
