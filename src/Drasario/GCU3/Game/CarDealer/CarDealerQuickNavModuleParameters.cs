/*
 * Inspector-set timings for the car dealer quick navigation module: a duration between buildings
 * and a room cross-fade duration, which the module splits into two halves.
 */
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.CarDealer
{
    public sealed class CarDealerQuickNavModuleParameters : IGameModeModuleParameters
    {
        #region EVENTS

        #endregion

        #region PROPERTIES

        public float NavDurationBetweenBuildings => _navDurationBetweenBuildings;
        public float RoomsNavCrossFadeDuration => _roomsNavCrossFadeDuration;

        #endregion

        #region CLASSES

        #endregion

        #region METHODS

        #endregion

        #region PRIVATE ATTRIBUTES

        [SerializeField]
        private float _navDurationBetweenBuildings = 0.0f;
        
        /// <summary>
        /// The default 0.5 in total gives the module 0.25 for each half of a room change.
        /// </summary>
        [SerializeField]
        private float _roomsNavCrossFadeDuration = 0.5f;

        #endregion

        #region PRIVATE METHODS

        #endregion
    }
}
