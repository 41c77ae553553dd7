/*
 * Serializable distances for the ground raycast: how far above and how far below the body's
 * position the ray starts and ends. Both default to 3.
 */
using Drasario.Serialization;
using System;

namespace Drasario.Physics.Dynamics {

    [Serializable]
    public class GroundUpdaterDynamicsData
    {
        [DtdSerializeField] private float _upperRaycastDistance = 3.0f;
        [DtdSerializeField] private float _lowerRaycastDistance = 3.0f;

        public float UpperRaycastDistance => _upperRaycastDistance;
        public float LowerRaycastDistance => _lowerRaycastDistance;

        public GroundUpdaterDynamicsData()
        {

        }
        /// <summary>
        /// NativeGroundUpdaterDynamics.Init turns these values into vertical offsets. With the
        /// defaults, the ray runs 3 units above the position down to 3 units below it.
        /// </summary>
        public GroundUpdaterDynamicsData(float upperRaycastDistance, float lowerRaycastDistance)
        {
            _upperRaycastDistance = upperRaycastDistance;
            _lowerRaycastDistance = lowerRaycastDistance;
        }
    }
}
