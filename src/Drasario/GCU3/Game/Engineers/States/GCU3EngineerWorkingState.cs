/*
 * Keeps an engineer working at the POI it currently holds, in cycles of random length. At the end
 * of each cycle it may go on a break, resume other ongoing work, or start a new cycle. On entry it
 * takes Engineer.CurrentPOI and ends at once if there is none; otherwise it subscribes to the
 * POI's status, snaps to its rotation and loads a POI-specific animator controller. Status events
 * freeze the engineer while the POI is inaccessible and hand the controller loader to the
 * POIDestroyed state when the POI is destroyed. Otherwise exit hands the loader to the leaving
 * state. The POI provider is set from outside and is used by ChoseWorkPOI.
 */
using System;
using Drasario.Core;
using Drasario.Core.FiniteStateMachine;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
    public class GCU3EngineerWorkingState :  IEngineerFSMState, IControlledByPOIEngineerFSMState
    {
        private GCU3EngineerWorkingStateParameters _parameters;

        private float _cycleRemainingDuration;

        private GCU3EngineerControllerLoader _controllerLoader;

        private IEngineerPOIProvider _workPOIProvider;
        private IEngineerPOI _workPOI;

        /// <summary>
        /// Set once the destroyed status has already passed the controller loader on, so exit does
        /// not also hand it to LeavingPOIState.
        /// </summary>
        private bool _workPOIDestroyed;

        public override bool HasLateUpdate => true;
        public IEngineerPOIProvider WorkPOIProvider => _workPOIProvider;

        public GCU3EngineerWorkingState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue) :
            base(engineer, stateId, nextStateId)
        {
            _parameters = engineer.WorkingParameters;
        }

        public override void Delete()
        {
            base.Delete();
            _parameters = null;
            _workPOIProvider = null;
            _workPOI = null;
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            _workPOI = Engineer.CurrentPOI;
            _workPOIDestroyed = false;

            if (_workPOI == null)
            {
                RequestStateEnd();
                return;
            }

            _workPOI.StatusChanged += OnWorkPOIStatusChanged;
            AlignWith(_workPOI.Rotation);

            _cycleRemainingDuration = UnityEngine.Random.Range(_parameters.CycleMinDuration, _parameters.CycleMaxDuration);

            // A loader left over from a previous entry is deleted before a new one is built for
            // this POI.
            _controllerLoader?.Delete();
            _controllerLoader = new GCU3EngineerControllerLoader(_workPOI, _parameters.EngineerSpotsDatabase, Engineer.AnimationHandler);
            _controllerLoader.LoadAndApplyAnimatorController();
        }
        
        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);
            _cycleRemainingDuration -= deltaTime;

            if (_cycleRemainingDuration <= 0)
            {
                // Example: with the default 0.2 break chance, about one cycle end in five leads to
                // an idle activity.
                if (UnityEngine.Random.Range(0, 1f) <= _parameters.CycleBreakChance)
                {
                    Engineer.GoToAnyIdleActivity();
                    return;
                }

                // If no ongoing work resumes, a new cycle length is drawn from CycleMinDuration to
                // CycleMaxDuration.
                if (Engineer.TryResumeOngoingWork())
                {
                    return;
                }
                
                _cycleRemainingDuration = UnityEngine.Random.Range(_parameters.CycleMinDuration, _parameters.CycleMaxDuration);
            }
        }

        public override void OnLateUpdate(float deltaTime)
        {
            base.OnLateUpdate(deltaTime);

            if (Engineer.Frozen)
            {
                // In case freeze wasn't enough to keep work location with feet on the ground, force pos
                Engineer.transform.SetPositionAndRotation(_workPOI.Location, _workPOI.Rotation);
            }
        }

        public override void OnExitState()
        {
            base.OnExitState();

            if (_workPOI != null)
            {
                _workPOI.StatusChanged -= OnWorkPOIStatusChanged;
            }

            // Means this state was already left with a POI transition
            if (!_workPOIDestroyed)
            {
                Engineer.LeavingPOIState.SetupOutMotion(_controllerLoader);
            }

            // The loader has just been handed on, so it is dropped here without Delete. The
            // engineer is unfrozen on every exit.
            _controllerLoader = null;
            _workPOI = null;
            Engineer.Freeze(false);
        }

        public void SetPOIProvider(IEngineerPOIProvider workPOIProvider)
        {
            _workPOIProvider = workPOIProvider;
        }

        public IEngineerPOI ChoseWorkPOI()
        {
            if (_workPOIProvider == null) return null;
            // Returns null when no provider is set; otherwise the provider picks a free POI that
            // matches POIUsageFlags.
            return _workPOIProvider.GetFreePOI(_parameters.POIUsageFlags);
        }

        private void AlignWith(Quaternion rotation)
        {
            Engineer.transform.rotation = rotation;
        }

        private void OnWorkPOIStatusChanged(EngineerPOIStatus status)
        {
            switch (status)
            {
                case EngineerPOIStatus.Valid:
                    // NOOP if already unfreezed
                    Engineer.Freeze(false);
                    break;

                case EngineerPOIStatus.Invalid_Inaccessible:
                    // While frozen, OnLateUpdate pins the engineer to the POI's pose until a Valid
                    // status unfreezes it.
                    Engineer.Freeze(true);
                    break;

                case EngineerPOIStatus.Invalid_Destroyed:
                    _workPOIDestroyed = true;
                    Engineer.POIDestroyedState.SetupOutMotion(_controllerLoader);
                    ParentFsm.TryTransitionToState((int)GCU3Engineer.States.POIDestroyed);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
