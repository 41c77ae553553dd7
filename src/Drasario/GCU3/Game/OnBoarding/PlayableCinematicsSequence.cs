/*
 * Authored data for the cinematics step: an addressable reference to a CinematicsMenu prefab,
 * which the runtime loads by its runtime key, and a flag for whether the player may skip, which
 * the runtime copies onto the menu before it plays.
 */
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Cinematics/Playable Cinematics")]
    public class PlayableCinematicsSequence : Drasario.Game.OnBoarding.ISequence
    {
        #region SerializedFields

        [DtdSerializeField, Tooltip("Reference to an addressable prefab of a CinematicsMenu")]
        private AddressableReference _cinematicsMenuReference = AddressableReference.Default;
        /// <summary>
        /// Defaults to skippable.
        /// </summary>
        [DtdSerializeField, Tooltip("Allow the player to skip or not")]
        private bool _canBeSkipped = true;

        #endregion

        #region properties

        public AddressableReference CinematicsMenuReference => _cinematicsMenuReference;
        public bool CanBeSkipped => _canBeSkipped;

        #endregion

        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new PlayableCinematicsRuntimeSequence(this);
        }

        #endregion
    }
}
