/*
 * Minimal environment view, an instance id and a lowercase name, matching the members of a Unity
 * Object.
 */
using UnityEngine;
namespace Drasario.TrackCommon.Track
{
    public interface ITrackEnvironment
    {
        int GetInstanceID();
        string name { get; }
    }
}
