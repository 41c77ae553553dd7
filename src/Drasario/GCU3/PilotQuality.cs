/*
 * Quality profile for the pilot model. It exposes read-only a prefab for baked static meshes, a
 * LOD count defaulting to 3, and whether the pilot runs animated or static.
 */
using Drasario.Common.Quality;

using UnityEngine;

namespace Drasario.GCU3
{
    public sealed class PilotQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// These are the only two modes; a serialized field left unset takes Animated, the first
        /// value.
        /// </summary>
        public enum PilotQualityMode
        {
            Animated,
            Static
        }

        [SerializeField]
        [Tooltip("The game object used to set the baked meshes in some MeshRenderers instead of SkinnedMeshRenderers.")]
        private GameObject _staticMeshRendererPrefab;

        [SerializeField]
        [Tooltip("Amount of LOD for the pilot to be seen in the car.")]
        private int _lodLevel = 3;

        [SerializeField]
        private PilotQualityMode _pilotQualitySettings;
        public GameObject StaticMeshRendererPrefab => _staticMeshRendererPrefab;
        public int LodLevel => _lodLevel;
        public PilotQualityMode PilotQualitySettings => _pilotQualitySettings;
    }
}
