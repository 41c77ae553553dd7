/*
 * Game-wide asset that names the controller settings for pedestrian and vehicle actors and lists
 * every config flag asset that can be enabled; GameControllerConfig.AddConfigFlag looks flags up
 * in that list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.Actor.Controller
{
    public class GameControllerSettings : ScriptableObject
    {

        [Header("Actor Controller Settings")]
        [SerializeField] ActorControllerSettings _pedestrianControllerSettings;
        [SerializeField] ActorControllerSettings _vehicleControllerSettings;

        [Header("Configuration Flags")]
        [SerializeField] List<IGameControllerConfigFlag> _controllerConfigurationFlags;

        public IReadOnlyList<IGameControllerConfigFlag> GameControllerConfigFlags => _controllerConfigurationFlags;
        public ActorControllerSettings PedestrianControllerSettings => _pedestrianControllerSettings;
        public ActorControllerSettings VehicleControllerSettings => _vehicleControllerSettings;

        /// <summary>
        /// Returns the first flag in list order that is a T, subclasses included. The out value is
        /// null and the result false when nothing matches.
        /// </summary>
        public bool TryGetControlFlag<T>(out IGameControllerConfigFlag gameControllerconfigFlag) where T: IGameControllerConfigFlag
        {
            foreach (IGameControllerConfigFlag currentFlag in _controllerConfigurationFlags)
            {
                if(currentFlag is T)
                {
                    gameControllerconfigFlag = currentFlag;
                    return true;
                }
            }
            gameControllerconfigFlag = null;
            return false;
        }
    }
}
