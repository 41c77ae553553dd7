/*
 * An empty Unity component that declares no fields, methods or behaviour.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using UnityEngine;

namespace Drasario.Racing.Audio
{
    public class TrackAudioRig : MonoBehaviour
    {
    }
}
