/*
 * Scene component holding a serialized list of start locations indexed by rank; GetStartLocation
 * expects a rank from 0 to GetStartLocationCount() - 1, which reports 0 for a null list.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using UnityEngine;
    using System.Collections.Generic;

    public class StaticLocationsRaceVehiclesComponent : MonoBehaviour
    {
        [SerializeField]
        List<RaceStartLocation> _raceStartPositions = new List<RaceStartLocation>();

        public RaceStartLocation GetStartLocation(int rank)
        {
            return _raceStartPositions[rank];
        }

        public int GetStartLocationCount()
        {
            return _raceStartPositions?.Count ?? 0;
        }
    }
}
