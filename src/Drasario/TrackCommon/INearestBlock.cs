/*
 * Looks up the nearest track block, and its time, from a world position.
 */
using UnityEngine;
namespace Drasario.TrackCommon
{
    public interface INearestBlock
    {
        int Get(Vector3 position);
        float GetTime(Vector3 position);
        float GetNormalizedTime(Vector3 position);
    }
}
