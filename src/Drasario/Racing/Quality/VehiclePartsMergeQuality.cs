using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Defines the way <see cref="VehicleActor"/> should merge their submeshes
    /// </summary>
    public class VehiclePartsMergeQuality : Drasario.Common.Quality.Quality
    {
        /// <summary>
        /// May be left unset on a profile, so readers of MergeSettings should expect null.
        /// </summary>
        [SerializeField, Tooltip("Link to merge settings that will be used")]
        private VehicleActorMergeSettings _mergeSettings;

        /// <summary>
        /// Shared asset reference; any edit to it affects every profile that links the same
        /// settings.
        /// </summary>
        public VehicleActorMergeSettings MergeSettings => _mergeSettings;
    }
}
