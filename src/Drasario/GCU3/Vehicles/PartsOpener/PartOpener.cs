/*
 * Makes a vehicle's parts openable. Initialize reads the model id, gets the linker asset from the
 * database manager and finds this car's parameters. It then spawns a trigger under each named part
 * bone and subscribes to its events. Trigger callbacks route back into PartOpenerCommand methods,
 * and the open and close coroutines run on this component. The component also re-raises motion,
 * trigger and threshold events to outside listeners. OnDestroy detaches every trigger
 * subscription, then disables and clears the triggers.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    using Racing = Drasario.Racing;
    public class PartOpener : MonoBehaviour
    {
        [SerializeField] private VehicleActor _vehicleActor;
        [SerializeField] private PartOpenerTrigger _partOpenerTriggerPrefab;
        [Tooltip("Ratio under which the part will finish closing automatically on release")]
        [SerializeField] private float _autoCloseRatio = 0.5f;
        [SerializeField] private float _openCloseDuration = 1f;
        [Tooltip("Defines if the parts are grabbable with touch input")]
        [SerializeField] bool _arePartsGrabbable;
        /// <summary>
        /// Passed unchanged to every trigger in Initialize, together with the grabbable flag and
        /// _autoCloseRatio.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float _partClosedThreshold;

        public List<PartOpenerTrigger> Triggers => _triggers;

        public bool IsInitialized => _isInitialized;
        public VehicleActor VehicleActor => _vehicleActor;
        
        /// <summary>
        /// Each add accessor removes the handler before adding it. Subscribing the same delegate
        /// twice therefore leaves a single subscription, and one remove fully detaches it.
        /// </summary>
        public event Action MotionStarted
        {
            add
            {
                _motionStartedEvent -= value;
                _motionStartedEvent += value;
            }
            remove => _motionStartedEvent -= value;
        }
        
        /// <summary>
        /// Carries the ratio and PartState that were passed to CallMotionEnded.
        /// </summary>
        public event Action<float, PartState> MotionEnded
        {
            add
            {
                _motionEndedEvent -= value;
                _motionEndedEvent += value;
            }
            remove => _motionEndedEvent -= value;
        }
        
        public event Action EnableTriggers
        {
            add
            {
                _enableTriggersEvent -= value;
                _enableTriggersEvent += value;
            }
            remove => _enableTriggersEvent -= value;
        }

        public event Action DisableTriggers
        {
            add
            {
                _disableTriggersEvent -= value;
                _disableTriggersEvent += value;
            }
            remove => _disableTriggersEvent -= value;
        }

        public event Action PartCloseThreshold
        {
            add
            {
                _partCloseThresholdEvent -= value;
                _partCloseThresholdEvent += value;
            }
            remove => _partCloseThresholdEvent -= value;
        }

        /// <summary>
        /// Filled by Initialize, then cleared and set to null by OnDestroy, after which Triggers
        /// returns null.
        /// </summary>
        List<PartOpenerTrigger> _triggers = new();
        private CarPartOpenerParameters _openerParameters;
        private Racing.Camera.ShowCarCameraRig _showCarCameraRig;
        private bool _isInitialized;

        private Action _motionStartedEvent;
        private Action<float, PartState> _motionEndedEvent;
        private Action _enableTriggersEvent;
        private Action _disableTriggersEvent;
        private Action _partCloseThresholdEvent;
        
        /// <summary>
        /// Handlers are detached before each trigger is disabled, so a trigger that outlives this
        /// component no longer calls into it.
        /// </summary>
        private void OnDestroy()
        {
            _vehicleActor = null;
            _partOpenerTriggerPrefab = null;
            _openerParameters = null;
            _showCarCameraRig = null;
            
            if (_triggers != null)
            {
                foreach (var trigger in _triggers)
                {
                    trigger.HandleGrabbed -= OnHandleGrabed;
                    trigger.HandleReleased -= OnHandleReleased;
                    trigger.OpenCloseToggled -= OnToggledOpenClose;
                    trigger.ParametersSent -= OnParametersReceived;
                    trigger.GrabMoved -= OnGrabMoved;
                    trigger.MotionFinished -= OnFinishMotion;
                    trigger.Disable();
                }
                
                _triggers.Clear();
            }
            _triggers = null;
        }

        /// <summary>
        /// Needs _vehicleActor assigned and the database manager instance present. If the car has
        /// no linker entry, it logs an error and returns, leaving IsInitialized false and no
        /// triggers. Each successful call adds one trigger per setting without removing earlier
        /// ones.
        /// </summary>
        public void Initialize()
        {
            Core.UniqueId vehicleModelID = ((IVehicleActor)_vehicleActor).VehicleModel.UniqueId;

            GCU3PartOpenerCarLinker partOpenerCarLinker =
                BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetScriptableObject<GCU3PartOpenerCarLinker>();
            // The out argument writes straight into _openerParameters, so a failed lookup leaves
            // that field null.
            if (!partOpenerCarLinker.TryGetCarPartOpenerFromId(vehicleModelID, out _openerParameters))
            {
                IDrasarioLogger.LogError<Drasario.Vehicle.VehicleRuntimeTags.Vehicle>(GetType().Name, $"Couldn't retrieve car parameters for car of ID {vehicleModelID}");
                return;
            }

            foreach (var partOpenerSetting in _openerParameters.PartOpeners)
            {
                Transform partBone = transform.FindChildRecursively(partOpenerSetting.PartTransformName, false);
                // The trigger is instantiated as a child of the part bone, so it moves with the
                // part.
                PartOpenerTrigger partOpenerTrigger = Instantiate(_partOpenerTriggerPrefab, partBone);
                
                // Each trigger gets its own per-part geometry from the settings plus the
                // component-wide grab flag, closed threshold and auto-close ratio, and this opener
                // as its owner.
                partOpenerTrigger.Initialize(partBone, 
                    partOpenerSetting.MaxAngle, partOpenerSetting.RotationAxis, partOpenerSetting.HandleOffsetToPivot, partOpenerSetting.HandlePullDirection, this,
                    _arePartsGrabbable, _partClosedThreshold, _autoCloseRatio);
                
                // This subscription list must stay in step with the unsubscriptions in OnDestroy.
                partOpenerTrigger.HandleGrabbed += OnHandleGrabed;
                partOpenerTrigger.HandleReleased += OnHandleReleased;
                partOpenerTrigger.OpenCloseToggled += OnToggledOpenClose;
                partOpenerTrigger.ParametersSent += OnParametersReceived;
                partOpenerTrigger.GrabMoved += OnGrabMoved;
                partOpenerTrigger.MotionFinished += OnFinishMotion;
                _triggers.Add(partOpenerTrigger);
            }
            // Set only after every trigger has been created and wired.
            _isInitialized = true;
        }

        /// <summary>
        /// Opened starts a close, and every other state starts an open, both over
        /// _openCloseDuration. Because the coroutines run on this component, StopAllCoroutines in
        /// CloseAllParts also halts them.
        /// </summary>
        private void ToggleOpenClose(PartState state, PartOpenerCommand partOpenerCommand)
        {
            if (state == PartState.Opened)
            {
                StartCoroutine(partOpenerCommand.CloseOverTimeCoroutine(_openCloseDuration));
            }
            else
            {
                StartCoroutine(partOpenerCommand.OpenOverTimeCoroutine(_openCloseDuration));
            }
        }

        /// <summary>
        /// Unlike the toggle, the caller chooses the duration.
        /// </summary>
        public void OpenOverTime(float duration, PartOpenerCommand partOpenerCommand)
        {
            StartCoroutine(partOpenerCommand.OpenOverTimeCoroutine(duration));
        }

        public void CloseOverTime(float duration, PartOpenerCommand partOpenerCommand)
        {
            StartCoroutine(partOpenerCommand.CloseOverTimeCoroutine(duration));
        }

        /// <summary>
        /// The Call methods and PartCloseThresholdCrossed only raise their matching event, and do
        /// nothing when no handler is subscribed.
        /// </summary>
        public void CallEnableTriggers()
        {
            _enableTriggersEvent?.Invoke();
        }

        public void CallDisableTriggers()
        {
            _disableTriggersEvent?.Invoke();
        }

        /// <summary>
        /// Stops every coroutine started on this component, including half-finished opens. It then
        /// starts a close only for triggers whose PartState is Opened, so other parts stay where
        /// the stop left them.
        /// </summary>
        public void CloseAllParts()
        {
            StopAllCoroutines();

            foreach (PartOpenerTrigger trigger in _triggers)
            {
                if (trigger.PartState == PartState.Opened)
                {
                    StartCoroutine(trigger.PartOpenerCommand.CloseOverTimeCoroutine(_openCloseDuration));
                }
            }
        }

        public void CallMotionStarted()
        {
            _motionStartedEvent?.Invoke();
        }

        public void CallMotionEnded(float ratio, PartState partState)
        {
            _motionEndedEvent?.Invoke(ratio, partState);
        }

        public void PartCloseThresholdCrossed()
        {
            _partCloseThresholdEvent?.Invoke();
        }

        public void OnHandleGrabed()
        {
            // Camera free-look is blocked while a part is held and released again on let-go. It is
            // keyed by this opener, so all triggers share one key. Without a show car camera rig there
            // is no free-look to block.
            _showCarCameraRig?.AddFreeLookPreventer(this);
        }

        /// <summary>
        /// Releasing undoes the camera block added in OnHandleGrabed and resets the command's grab
        /// offset.
        /// </summary>
        public void OnHandleReleased(PartOpenerCommand partOpenerCommand)
        {
            _showCarCameraRig?.RemoveFreeLookPreventer(this);
            partOpenerCommand.ResetOffset();
        }

        /// <summary>
        /// The ratio must be computed from the touch position before Rotate applies it.
        /// </summary>
        public void OnGrabMoved(Vector2 position, PartOpenerCommand partOpenerCommand)
        {
            partOpenerCommand.ComputeRatioFromTouchInput(position);
            partOpenerCommand.Rotate();
        }

        public void OnToggledOpenClose(PartState state, PartOpenerCommand partOpenerCommand)
        {
            ToggleOpenClose(state, partOpenerCommand);
        }

        public void OnParametersReceived(PartOpenerCommand partOpenerCommand)
        {
            partOpenerCommand.ComputeSpatials();
        }

        /// <summary>
        /// Private, unlike the other handlers, but subscribed and unsubscribed the same way.
        /// </summary>
        private void OnFinishMotion(PartOpenerCommand partOpenerCommand)
        {
            partOpenerCommand.FinishMotion();
        }
    }
}
