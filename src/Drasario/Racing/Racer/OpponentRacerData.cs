/*
 * Concrete opponent racer data that adds only a nickname on top of the shared racer data. It can
 * clone itself by handing its current references to a new instance.
 */
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    public class OpponentRacerData : IOpponentRacerData
    {
        private string _nickname = string.Empty;

        /// <summary>
        /// OpponentRacer data
        /// </summary>
        /// <param name="vehicleSaveData"></param>
        /// <param name="vehicleDynamicsProfile"></param>
        /// <param name="racerCreationData"></param>
        /// <param name="nickname"></param>
        /// <param name="racerPlacementData">Can be null</param>
        /// <param name="customizationData">Can be null</param>
        public OpponentRacerData(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile, 
            RacerCreationData racerCreationData, string nickname, RacerPlacementData racerPlacementData = null, IRacerCustomisationData customizationData = null)
            : base(vehicleSaveData, vehicleDynamicsProfile, racerCreationData, racerPlacementData, customizationData)
        {
            // The argument replaces the string.Empty default as given, so a null nickname is
            // stored as null.
            _nickname = nickname;
        }

        public override IRacerData Clone()
        {
            // IRacerData's constructor stores the creation, placement and customisation objects by
            // reference, so the clone shares them with this instance rather than owning copies.
            return new OpponentRacerData(VehicleSaveData, VehicleDynamicsProfile, RacerCreationData, _nickname, RacerPlacementData, CustomizationData);
        }

        /// <summary>
        /// Returns the nickname fixed at construction; no member here changes it afterwards.
        /// </summary>
        public override string Nickname => _nickname;
    }
}
