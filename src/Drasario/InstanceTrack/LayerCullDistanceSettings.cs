/*
 * Asset holding one cull distance per layer, 32 entries, which the camera manager assigns at
 * Start.
 */
using UnityEngine;

namespace Drasario.InstanceTrack
{
    [CreateAssetMenu(fileName = "LayerCullDistanceSettings", menuName = "ScriptableObjects/Layers Cull Distance Settings")]
    public class LayerCullDistanceSettings : ScriptableObject
    {
        public float[] LayerCullDistances = new float[32];
    }
}
