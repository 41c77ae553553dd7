/*
 * Per-racer view component that creates, shows and destroys the racing line renderer. It
 * subscribes to the racer's racing line analysis events and builds the renderer when the
 * components-created event arrives and the loaded draw options are enabled. The line shows only
 * when it is wanted and no preventer object remains, and visibility changes after creation fade
 * the mesh. Initialize and OnDestroy undo earlier subscriptions and remove the renderer, so
 * re-initializing with another view leaves no stale handlers.
 */
using Drasario.Common;
using System;
using Drasario.Racing.Actor;
using Drasario.Racing.Racer;
using Drasario.Racing.Race.UI;
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.RacingLine
{
    public class RacingLineViewComponent : MonoBehaviour, IRacerViewComponent
    {
        public Racer.Racer Racer => _view?.Racer;
        public RacingLineDrawOptions RacingLineDrawOptions => _racingLineDrawOptions;
        public RacingLineRenderer RacingLineRenderer => _racingLineRenderer;

        public event Action RacingLineRendererCreated
        {
            add
            {
                // Removing before adding keeps a handler from being attached twice, so each
                // listener is called once per creation.
                _racingLineRendererCreatedEvent -= value;
                _racingLineRendererCreatedEvent += value;
            }
            remove => _racingLineRendererCreatedEvent -= value;
        }
        
        private RacerView _view;
        private RacingLineDrawOptions _racingLineDrawOptions;
        private RacingLineRenderer _racingLineRenderer;

        private Preventer<object> _visibilityPreventer = new();
        private bool _wantShow;
        private Action _racingLineRendererCreatedEvent;
        
        void IRacerViewComponent.Initialize(RacerView racerView)
        {
            // Unsubscribing happens while _view still refers to the old view, because
            // UnRegisterToRacingLineAnalysisEvents finds the dynamics through Racer, which reads
            // _view.
            RacerView.ViewTypeModifiedEvent -= OnViewTypeModified;
            UnRegisterToRacingLineAnalysisEvents();
            CleanRacingLine();

            _view = racerView;

            RacerView.ViewTypeModifiedEvent += OnViewTypeModified;

            RegisterToRacingLineAnalysisEvents();
        }

        private void OnViewTypeModified(RacerView view, RacerViewType viewType)
        {
            // Only this racer's switch to UnRendered stops analysis events; an existing renderer
            // is kept.
            if (view != _view || viewType != RacerViewType.UnRendered)
            {
                return;
            }

            UnRegisterToRacingLineAnalysisEvents();
        }

        private void OnDestroy()
        {
            RacerView.ViewTypeModifiedEvent -= OnViewTypeModified;
            UnRegisterToRacingLineAnalysisEvents();
            CleanRacingLine();
            _view = null;
            _racingLineDrawOptions = null;
            // The preventer is set to null after deletion, so the check keeps a repeated OnDestroy
            // from using it.
            if (_visibilityPreventer != null)
            {
                _visibilityPreventer.Delete();
                _visibilityPreventer = null;
            }
            
            _racingLineRendererCreatedEvent = null;
        }

        public void ResetRacingLineStartDelay()
        {
            if (_racingLineRenderer == null)
            {
                return;
            }

            _racingLineRenderer.ResetStartDelay();
        }

        public void RefreshDrawOptions()
        {
            LoadRacingLineOptions();
            if (_racingLineRenderer == null)
            {
                return;
            }

            _racingLineRenderer.UpdateDrawOptions(_racingLineDrawOptions);
        }

        public void EnableRacingLine(bool enable)
        {
            // The wish is stored even without a renderer, so TryCreateRacingLineRenderer can apply
            // it later.
            _wantShow = enable;

            if (_racingLineRenderer == null)
            {
                return;
            }

            bool shouldShow = _wantShow && _visibilityPreventer.IsEmpty();
            // Skips redundant requests, so an ongoing fade is not restarted.
            if (shouldShow == _racingLineRenderer.IsShown)
            {
                return;
            }

            _racingLineRenderer.ShowMeshFading(shouldShow);
        }

        // Preventing Racing Rendering Line
        public void AddVisibilityPreventer(object obj)
        {
            // A preventer hides the line regardless of _wantShow; duplicate objects are handled by
            // the preventer.
            _visibilityPreventer.Add(obj);

            if (_racingLineRenderer == null)
            {
                return;
            }

            if (!_racingLineRenderer.IsShown)
            {
                return;
            }
            
            _racingLineRenderer.ShowMeshFading(false);
        }

        // Allowing Racing Rendering Line

        public void RemoveVisibilityPreventer(object obj)
        {
            // Shows the line again only when it is wanted, the renderer exists and is hidden, and
            // no other preventer remains.
            _visibilityPreventer.Remove(obj);

            if (!_wantShow)
            {
                return;
            }

            if (_racingLineRenderer == null)
            {
                return;
            }

            if (RacingLineRenderer.IsShown)
            {
                return;
            }

            if (!_visibilityPreventer.IsEmpty())
            {
                return;
            }

            _racingLineRenderer.ShowMeshFading(true);
        }

        public bool IsRacingRendererLineCreated()
        {
            return _racingLineRenderer != null;
        }

        private bool TryCreateRacingLineRenderer()
        {
            // Options are reloaded on each attempt; missing or disabled options leave no renderer.
            LoadRacingLineOptions();

            if (_racingLineDrawOptions == null || !_racingLineDrawOptions.Enabled)
            {
                return false;
            }

            // The renderer lives on its own new root object, which CleanRacingLine destroys.
            GameObject intoRaceBinding = new GameObject("RacingLine");
            _racingLineRenderer = intoRaceBinding.AddComponent<RacingLineRenderer>();
            _racingLineRenderer.CreateMesh(this);

            // The initial state is applied instantly, without a fade.
            if (_visibilityPreventer.IsEmpty() && _wantShow)
            {
                _racingLineRenderer.ShowMeshInstant(true);
            }
            else
            {
                _racingLineRenderer.ShowMeshInstant(false);
            }
            
            // Listeners are notified after visibility is set, so they observe the final state.
            _racingLineRendererCreatedEvent?.Invoke();
            
            return true;
        }

        private void CleanRacingLine()
        {
            if (_racingLineRenderer == null)
            {
                return;
            }

            Destroy(_racingLineRenderer.gameObject);
            _racingLineRenderer = null;
        }

        private void LoadRacingLineOptions()
        {
            // Options from RaceFxManager take priority, and game settings are the fallback. If
            // neither source provides options, the field stays null.
            _racingLineDrawOptions = Actor.VehicleActor.RaceFxManager.GetRacingLineDrawOptions();

            if (_racingLineDrawOptions != null)
            {
                return;
            }

            if (Core.Game.IGameManager.Instance == null)
            {
                Common.Logger.LogWarning(GetType().Name, "IGameManager have no instance, Abort Racing Line Options Loading");
                return;
            }
            
            Core.Game.IGameManager.Instance.GameSettingsContainer.TryGetSettings(out _racingLineDrawOptions);
        }

        private void OnRacingLineAnalysisEvent(RacingLineAnalysisEventType eventType)
        {
            if (eventType != RacingLineAnalysisEventType.ComponentsCreated)
            {
                return;
            }

            TryCreateRacingLineRenderer();
        }

        private void RegisterToRacingLineAnalysisEvents()
        {
            // Racer must be set here, because unlike unregistering there is no null check on it.
            var dynamics = Racer.VehicleActor.DynamicsModule?.Dynamics;

            if (dynamics != null)
            {
                var dynamicsWorld = Drasario.Vehicle.Dynamics.GetDynamicsWorld(dynamics);
                dynamicsWorld.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>()
                    .RegisterToRacingLineAnalysisEvents(Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(dynamics),
                        OnRacingLineAnalysisEvent);
            }
        }

        private void UnRegisterToRacingLineAnalysisEvents()
        {
            if (Racer == null)
            {
                return;
            }

            var dynamics = Racer.VehicleActor.DynamicsModule?.Dynamics;

            if (dynamics != null)
            {
                var dynamicsWorld = Drasario.Vehicle.Dynamics.GetDynamicsWorld(dynamics);
                // The dynamics world may already be gone during teardown, so it is checked before
                // looking up the system.
                if (dynamicsWorld != null)
                {
                    dynamicsWorld.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>()
                        .UnregisterToRacingLineAnalysisEvents(Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(dynamics),
                            OnRacingLineAnalysisEvent);
                }
            }
        }
    }
}
