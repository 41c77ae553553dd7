/*
 * Read-only start position and Euler angles, filled by serialization since no code here writes
 * them; SpecificLocationsPlacerProvider returns one per rank.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System;
    using Serialization;
    using UnityEngine;

    [Serializable]
    public sealed class SpecificLocation
    {
        [DtdSerializeField]
        private Vector3 _position;
        [DtdSerializeField]
        private Vector3 _eulerAngles;
        public Vector3 Position => _position;
        public Vector3 EulerAngles => _eulerAngles;
    }
}
