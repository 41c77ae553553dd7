/*
 * Adds a skip menu to the timeline cinematic. When the timeline starts, the menu is taken from the
 * current game mode's SkippableCinematicMenuModule and cached, its Skipped event is subscribed,
 * and the menu is shown. Skipping stops the director, and the resulting stop callback unsubscribes
 * and hides the menu before relaying the stop. Initialize moves the cinematic to a vehicle's
 * position and rotation.
 */
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Cinematics
{
    /// <summary>
    /// Cinematic controller for Vehicle Aquirement
    /// </summary>
    public sealed class VehicleAquirementCinematicBehaviour : ITimelineCinematicBehaviour
    {
        /// <summary>
        /// Cached after the first successful lookup, so the game mode is searched only while this
        /// is still null.
        /// </summary>
        private SkippableCinematicMenu _skipMenu;
        
        protected override void OnPlayablePlayed(PlayableDirector playableDirector)
        {
            base.OnPlayablePlayed(playableDirector);
            
            // fetch SkippableCinematicMenu if not assigned
            if (_skipMenu == null
                && BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<SkippableCinematicMenuModule>(out var skipMenuModule))
            {
                _skipMenu = ((Core.Game.IGameModePrefabSpawnerModule<SkippableCinematicMenu>)skipMenuModule).PrefabInstance;
            }
            
            if (_skipMenu != null)
            {
                // The subscription is undone in OnPlayableStopped or, on teardown, in OnDestroy.
                _skipMenu.Skipped += OnCinematicSkipped;
                ((IMenu)_skipMenu).Show();
            }
        }
        
        protected override void OnPlayableStopped(PlayableDirector playableDirector)
        {
            if (_skipMenu != null)
            {
                _skipMenu.Skipped -= OnCinematicSkipped;
                ((IMenu)_skipMenu).Hide();
            }
            
            // Base runs last, so stop listeners see the skip menu already hidden.
            base.OnPlayableStopped(playableDirector);
        }
        
        private void OnCinematicSkipped()
        {
            // Stopping the director triggers its stopped callback, which reaches OnPlayableStopped
            // and hides the menu, so skipping needs no separate cleanup.
            StopAnimation();
        }

        protected override void OnDestroy()
        {
            if (_skipMenu != null)
            {
                _skipMenu.Skipped -= OnCinematicSkipped;
                _skipMenu = null;
            }
            
            base.OnDestroy();
        }
        
        public void Initialize(VehicleActor vehicleActor)
        {
            // A one-time copy of the vehicle's world pose; later movement of the vehicle is not
            // followed.
            transform.position = vehicleActor.transform.position;
            transform.rotation = vehicleActor.transform.rotation;
        }
    }
}
