/*
 * Drives the vehicle acquirement cinematic. StartCinematic hands a vehicle to the spawned
 * behaviour and plays it, and the behaviour's started and stopped events toggle a playing flag. A
 * stop raises CinematicFinished to its subscribers.
 */
using System;
using Drasario.Racing.Actor.VehicleActor;
using Object = UnityEngine.Object;
using Drasario.Core.Game;
using Drasario.GCU3.Cinematics;
using Drasario.Core;
using Drasario.Common;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class VehicleAquirementCinematicModule : ITimelineCinematicModule<VehicleAquirementCinematicBehaviour>
    {
        /// <summary>
        /// Set only by the behaviour's started event and cleared by its stopped event, never by
        /// StartCinematic itself.
        /// </summary>
        private bool _isPlaying;
        private System.Action _cinematicFinishedEvent;

        public VehicleAquirementCinematicModule(IGameMode gameMode, VehicleAquirementCinematicModuleSettings settings, bool preload) : base(gameMode, settings.VehicleCinematicPrefabReference, preload)
        {
        }

        public event Action CinematicFinished
        {
            // Removing before adding keeps each handler at most once, so subscribing the same
            // method twice still gives one call per finish.
            add
            {
                _cinematicFinishedEvent -= value;
                _cinematicFinishedEvent += value;
            }
            remove
            {
                _cinematicFinishedEvent -= value;
            }
        }

        /// <summary>
        /// Refuses with a warning while a cinematic is playing; otherwise it uses PrefabInstance
        /// directly, so the instance must already exist.
        /// </summary>
        public void StartCinematic(VehicleActor vehicleActor)
        {
            if (_isPlaying)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Vehicle>(
                    GetType().Name,
                    $"Could not start an already started animation. Vehicle is {vehicleActor}.",
                    null);

                return;
            }

            PrefabInstance.Initialize(vehicleActor);
            PrefabInstance.PlayAnimation();
        }

        protected override void OnCinematicStarted()
        {
            _isPlaying = true;
        }

        protected override void OnCinematicStopped()
        {
            _isPlaying = false;

            // The flag is cleared before listeners run, so a listener may start a new cinematic
            // from inside this callback.
            _cinematicFinishedEvent?.Invoke();
        }

        protected override void OnCinematicPaused()
        {
        }

        public override void Delete()
        {
            // Listeners are dropped before base.Delete detaches the behaviour events.
            _cinematicFinishedEvent = null;

            base.Delete();
        }
    }
}
