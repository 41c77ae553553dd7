using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Used to indicate settings relative to <see cref="VehicleActor"/> shadows
    /// </summary>
    public class VehicleShadowsQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// Shadow Casting Type, see UnityEngine.Rendering.ShadowCastingMode
        /// </summary>
        [SerializeField, Tooltip("Shadow Casting Type, see UnityEngine.Rendering.ShadowCastingMode")]
        private UnityEngine.Rendering.ShadowCastingMode _castingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        /// <summary>
        /// How bundled shadow has to be loaded
        /// </summary>
        [SerializeField, Tooltip("How bundled shadow has to be loaded")]
        private ActorShadowType _bundledShadowType;

        /// <summary>
        /// Defaults to On; set Off to keep vehicles from casting shadows through the renderer.
        /// </summary>
        public UnityEngine.Rendering.ShadowCastingMode CastingMode => _castingMode;

        /// <summary>
        /// Separate from CastingMode; it controls how the shadow stored in bundles is loaded.
        /// </summary>
        public ActorShadowType BundledShadowType => _bundledShadowType;
    }
}
