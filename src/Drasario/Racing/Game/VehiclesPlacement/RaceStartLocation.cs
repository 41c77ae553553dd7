/*
 * Serializable pair of a world position and a rotation, marked for Unity's serializer and
 * DtdSerializeField; StaticLocationsRaceVehiclesComponent keeps a list of these indexed by rank.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System;
    using Serialization;
    using UnityEngine;

    [Serializable]
    public struct RaceStartLocation
    {
        [SerializeField, DtdSerializeField]
        private Vector3 _position;
        public Vector3 Position { get => _position; set => _position = value; }

        [SerializeField, DtdSerializeField]
        private Quaternion _rotation;
        public Quaternion Rotation { get => _rotation; set => _rotation = value; }

        public RaceStartLocation(Vector3 position, Quaternion rotation)
        {
            _position = position;
            _rotation = rotation;
        }
    }
}
