/*
 * Serializable holder exposing a room's list of car dealer stations, filled through Unity
 * serialization.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.GCU3.GameModes.CarDealer;

namespace Drasario.GCU3.Game.CarDealer
{
    [System.Serializable]
    public sealed class CarDealerRoom
    {
        [SerializeField]
        private List<CarDealerStation> _stations;

        public List<CarDealerStation> Stations => _stations;
    }
}
