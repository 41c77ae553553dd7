/*
 * Makes a vehicle blink while its back-on-track context is restarting it, by switching
 * Renderer.forceRenderingOff on every renderer under the vehicle and its bundled shadow.
 * OnModuleAttached must run first: it caches the BackOnTrackExportSystem handle and the current
 * RaceMode, and hooks the race restart. InitializeModule then binds the ECS entity, gathers the
 * renderers and keeps them refreshed through the rendering module's GraphicsUpdatedEvent. Each
 * Update reads the entity's context state from the export system, flickers while it is Restart or
 * Pending, and shows the car again once it leaves those states. A race restart resets the native
 * execution context stored on the entity.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Drasario.GCU3.Dynamics;
using Drasario.Core.Game;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3
{
    /// <summary>
    /// Ghosting state lives in three fields: _wasGhostingEnabled remembers last frame's decision so
    /// that entering ghosting can be detected, _wasGraphicsEnabled tracks whether the renderers are
    /// currently shown, and _currentFlickerTime builds up time until the next toggle.
    /// </summary>
    public class BackOnTrackExecutionActorModule : IActorModule, IUpdatableActorModule
    {
        /// <summary>
        /// Seconds between visibility toggles while ghosting; at 60 fps (deltaTime about 0.0167)
        /// the timer reaches it on about the third frame, so the car spends roughly 50 ms visible,
        /// then 50 ms hidden.
        /// </summary>
        private const float FLICKER_TIME = 0.05f;

        private SystemHandle _backOnTrackExportSystemHandle;
        private Entity _entity;

        private bool _isInitialized;
        private List<GameObject> _gameObjects;
        private IVehicleActorRenderingModule _renderingModule;

        private bool _wasGraphicsEnabled = true;
        private float _currentFlickerTime;

        private bool _wasGhostingEnabled;
        private Drasario.Racing.Game.RaceMode _raceMode;

        private readonly List<Renderer> _renderers = new();
        private readonly List<Renderer> _renderersBuffer = new();

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Delete()
        {
            // Unhooks RefreshRenderers so the rendering module no longer calls back into a deleted
            // module.
            if (_renderingModule != null)
            {
                _renderingModule.GraphicsUpdatedEvent -= RefreshRenderers;
                _renderingModule = null;
            }
            
            _gameObjects?.Clear();
            _gameObjects = null;
            
            _renderers.Clear();
            _renderersBuffer.Clear();
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            _backOnTrackExportSystemHandle = world.Unmanaged.GetExistingUnmanagedSystem<BackOnTrackExportSystem>();
            _raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;

            if (_raceMode != null)
            {
                _raceMode.RestartRace += OnRaceRestart;
            }
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestart;
                _raceMode = null;
            }
        }

        public void Update(float deltaTime)
        {
            if (!_isInitialized)
            {
                return;
            }

            // Returning here also skips the _wasGhostingEnabled update, so a change into ghosting
            // is only judged between frames after the race has started.
            if (_raceMode != null && !_raceMode.IsRaceStarted)
            {
                return;
            }

            bool canEnableGhosting = CanEnableGhosting();
            if (canEnableGhosting)
            {
                // On entering ghosting, hide at once and zero the timer, so the first hidden phase
                // lasts a full FLICKER_TIME counted from this frame's deltaTime.
                if (canEnableGhosting != _wasGhostingEnabled)
                {
                    _currentFlickerTime = 0f;
                    SetRenderersVisible(false);
                    _wasGraphicsEnabled = false;
                }

                UpdateGhosting(deltaTime);
            }
            else if (!_wasGraphicsEnabled)
            {
                // Ghosting ended during a hidden phase, so the renderers are shown again; if it
                // ended during a visible phase, there is nothing to restore.
                SetRenderersVisible(true);
                _wasGraphicsEnabled = true;
            }

            _wasGhostingEnabled = canEnableGhosting;
        }

        /// <summary>
        /// Rebuilds the tracked object list and the rendering-module subscription instead of adding
        /// to them, so calling it again for the same module replaces the earlier state. Update does
        /// nothing until this has completed.
        /// </summary>
        public void InitializeModule(IVehicleActor vehicleActor)
        {
            _entity = vehicleActor.DynamicsModule.Dynamics.EntityECS;
            _wasGraphicsEnabled = true;

            if (_gameObjects == null)
            {
                _gameObjects = new List<GameObject>();
            }
            else
            {
                _gameObjects.Clear();
            }

            // This is a direct cast: a vehicle actor that isn't an IRenderingAccessor throws
            // InvalidCastException here, before _isInitialized is set.
            var actor = (IRenderingAccessor) vehicleActor;
            _gameObjects.Add(actor.GetHierarchyObject());
            
            // Bubble shadow is a child of the ground asset prefab
            var shadowTransform = vehicleActor.transform.Find("ShadowBundled");
            // The shadow child is optional; without it, only the hierarchy object's renderers
            // flicker.
            if (shadowTransform != null)
            {
                _gameObjects.Add(shadowTransform.gameObject);
            }

            // Drops the old subscription before the module is replaced, so repeated initialization
            // never leaves RefreshRenderers hooked twice or hooked on a stale module.
            if (_renderingModule != null)
            {
                _renderingModule.GraphicsUpdatedEvent -= RefreshRenderers;
            }

            _renderingModule = actor.GetActorRenderingModule();
            if (_renderingModule != null)
            {
                _renderingModule.GraphicsUpdatedEvent += RefreshRenderers;
            }

            // Collects renderers right away rather than waiting for GraphicsUpdatedEvent to fire.
            RefreshRenderers();

            _isInitialized = true;
        }

        /// <summary>
        /// Returns a ref to the system's state in the main world through the handle cached in
        /// OnModuleAttached, so it depends on that call having run.
        /// </summary>
        private ref BackOnTrackExportSystem GetBackOnTrackExportSystem()
        {
            return ref BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().Unmanaged.GetUnsafeSystemRef<BackOnTrackExportSystem>(_backOnTrackExportSystemHandle);
        }

        /// <summary>
        /// If the wall impact context needs to restart for whatever reason, ghosting needs to be reactivated. To enable ghosting, we check if wall impact context found a safe place to restart
        /// </summary>
        private bool CanEnableGhosting()
        {
            // Before InitializeModule binds an entity, there is nothing to query.
            if (_entity == Entity.Null)
            {
                return false;
            }

            if (!GetBackOnTrackExportSystem().TryReadBackOnTrackExportInfos(_entity, out BackOnTrackExportInfos backOnTrackExportInfos, true))
            {
                return false;
            }

            // Only Restart and Pending count as ghosting; any other state, or a failed read, shows
            // the car normally.
            return backOnTrackExportInfos.ContextState == ContextState.Restart ||
                   backOnTrackExportInfos.ContextState == ContextState.Pending;
        }

        /// <summary>
        /// Update vehicle ghosting, should flicker between visible/not visible
        /// </summary>
        private void UpdateGhosting(float deltaTime)
        {
            _currentFlickerTime += deltaTime;

            // Only update visibility once every X MS
            if (_currentFlickerTime < FLICKER_TIME)
            {
                return;
            }

            // Resets to zero instead of subtracting FLICKER_TIME, so any overshoot is dropped and
            // each phase lasts at least FLICKER_TIME.
            _currentFlickerTime = 0;

            if (_wasGraphicsEnabled)
            {
                SetRenderersVisible(false);
            }
            else
            {
                SetRenderersVisible(true);
            }

            // Update's restore branch relies on this field matching what the renderers currently
            // show.
            _wasGraphicsEnabled = !_wasGraphicsEnabled;
        }

        private void RefreshRenderers()
        {
            // Rebuilt from scratch on each call, so renderers added or removed by a graphics
            // update are picked up and old ones are dropped.
            _renderers.Clear();

             if (_gameObjects is null)
            {
                  return;
             }

            foreach (var go in _gameObjects)
            {
                // Unity's equality treats destroyed objects as null, so objects destroyed since
                // InitializeModule are skipped.
                if (go == null)
                {
                    continue;
                }

                // Passing true includes renderers on inactive children, so they are hidden as well
                // if they become active during ghosting.
                go.GetComponentsInChildren<Renderer>(true, _renderersBuffer);
                _renderers.AddRange(_renderersBuffer);
            }
        }

        private void SetRenderersVisible(bool isVisible)
        {
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // forceRenderingOff hides the renderer without disabling its component or
                // GameObject, which leaves their enabled state as other code set it.
                renderer.forceRenderingOff = !isVisible;
            }
        }

        private void OnRaceRestart()
        {
            // Uses the _entity bound by InitializeModule; GetComponentData requires that entity to
            // carry BackOnTrackExecutionContextComponentData.
            var entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            var ecsData = entityManager.GetComponentData<BackOnTrackExecutionContextComponentData>(_entity);
            ecsData.NativeBackOnTrackExecutionContext.Reset();
            // The Reset on the fetched value reaches the entity only once SetComponentData writes
            // it back.
            entityManager.SetComponentData(_entity, ecsData);
        }
    }
}
