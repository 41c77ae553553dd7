/*
 * A per-exhaust component that decides from two random rolls whether to play its FMOD pop sound
 * and then its particle systems, using the chances from the backfire data it was given.
 */
using System.Collections.Generic;
using Drasario.Racing.Actor.VehicleActor;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Vehicles
{
    public sealed class VehicleBackfireExhaustFx : MonoBehaviour
    {
        [SerializeField] private List<ParticleSystem> _particles;
        [SerializeField] private StudioEventEmitter _fmodStudioEventEmitter;
        
        private VehicleBackfireExhaustExtensionData _exhaustModuleData;

        private void OnDestroy()
        {
            _exhaustModuleData = null;
        }

        /// <summary>
        /// Must run before StartFx, which reads the chances from the stored data.
        /// </summary>
        public void Initialize(VehicleActor vehicleActor, VehicleBackfireExhaustExtensionData exhaustModuleData)
        {
            _exhaustModuleData = exhaustModuleData;
        }

        public void StartFx(float randomSoundValue, float randomFireFxValue)
        {
            // A roll at or below the chance passes. With PopSoundChance 0.25, a sound roll of 0.2
            // pops and 0.3 does nothing. The flames are tried only after a pop.
            if (randomSoundValue > _exhaustModuleData.PopSoundChance)
            {
                return;
            }

            StartPopSound();

            if (randomFireFxValue > _exhaustModuleData.FireFxChance)
            {
                return;
            }

            StartFireFx();
        }

        private void StartFireFx()
        {
            foreach (ParticleSystem particle in _particles)
            {
                particle.Play();
            }
        }

        private void StartPopSound()
        {
            _fmodStudioEventEmitter.Play();
        }
    }
}
