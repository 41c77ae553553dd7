/*
 * Ties an FMOD snapshot event to a Cinemachine virtual camera, so the snapshot plays while the
 * component is enabled and stops when it is disabled. Initialize picks the settings' default
 * snapshot unless two conditions hold: the followed object carries dispatcher data with a snapshot
 * entry, and the vehicle has no part listed as forcing the default. The FMOD instance is rebuilt
 * only when the chosen event differs from the current one or the handler is invalid, and a rebuilt
 * instance restarts only if the old one was playing. The extension leaves the camera state
 * untouched.
 */
using System;
using Cinemachine;
using Drasario.Core.Audio.FMOD;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.CinemachineCamera;
using FMOD;
using FMODUnity;
using UnityEngine;
using StopMode = FMOD.Studio.STOP_MODE;

namespace Drasario.GCU3.CinemachineCamera
{
    public sealed class GCU3SnapshotCinemachineExtension : IRacingCameraCinemachineExtension<GCU3SnapshotComponentSettings>
    {
        #region Fields
        /// <summary>
        /// FMOD stop mode used when the component is disabled; the default lets the snapshot fade
        /// out.
        /// </summary>
        [SerializeField] private StopMode _stopMode = StopMode.ALLOWFADEOUT;
        private FMODEventHandler _eventHandler;
        /// <summary>
        /// GUID of the event behind _eventHandler, compared on the next Initialize to skip
        /// rebuilding.
        /// </summary>
        private GUID _eventGuid;
        #endregion

        #region Methods
        protected override void OnDestroy()
        {
            if (_eventHandler != null)
            {
                _eventHandler.Delete();
                _eventHandler = null;
            }
            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Nothing plays on enable until Initialize has created a handler.
            if (_eventHandler != null)
            {
                _eventHandler.TryStartIfNotAlreadyStarted();
            }
        }

        private void OnDisable()
        {
            if (_eventHandler != null)
            {
                _eventHandler.TryStopIfNotAlreadyStopped(_stopMode);
            }
        }
        #endregion

        #region IRacingCameraCinemachineExtension Implementation
        public override void Initialize()
        {
            var vcam = GetComponent<CinemachineVirtualCamera>();
            var followTransform = vcam.Follow;
            bool shouldPlayImmediately = false;

            // Dispatcher data on the followed transform may carry a snapshot override.
            var transformDispatcherData = followTransform.GetComponent<Drasario.GCU3.TransformDispatcher.TransformDispatcherData>();

            // By default play the track snapshot, be we will try to find the HotspotSnapshot
            var eventRef = Settings.DefaultSnapshotEventRef;
            if (transformDispatcherData != null && transformDispatcherData.AdditionalData != null && CanOverrideSnapshot())
            {
                foreach (var additional in transformDispatcherData.AdditionalData)
                {
                    if (additional != null && additional is Drasario.GCU3.TransformDispatcher.SnapshotAdditionalTransformDispatcherData hotspotAdditional)
                    {
                        eventRef = hotspotAdditional.HotspotSnapshotEventRef;
                        break;// use the first snapshot we find
                    }
                }
            }

            // do we need to recreate the FMOD instance?
            if (_eventHandler != null && _eventHandler.IsValid() && _eventGuid == eventRef.Guid)
            {
                // The same valid event is already loaded, so the running instance is kept and
                // playback is not interrupted.
                return;
            }

            if (_eventHandler != null)
            {
                // The playback state is read before deletion so the replacement can carry on
                // playing when the chosen snapshot changes while the camera is live.
                shouldPlayImmediately = IsPlaying(_eventHandler);
                _eventHandler.Delete();
            }

            _eventHandler = new FMODEventHandler();
            _eventHandler.TryCreateInstance(in eventRef, this.transform);
            _eventGuid = eventRef.Guid;
            
            if (shouldPlayImmediately)
            {
                _eventHandler.TryStart();
            }
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // Do nothing really...
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Counts any state other than stopped or stopping as playing; an invalid handler or a
        /// failed state query counts as not playing.
        /// </summary>
        private static bool IsPlaying(FMODEventHandler eventHandler)
        {
            if (eventHandler.IsValid() && eventHandler.TryGetPlaybackState(out var state))
            {
                return state != FMOD.Studio.PLAYBACK_STATE.STOPPED && state != FMOD.Studio.PLAYBACK_STATE.STOPPING;
            }

            return false;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Scans every part slot of the vehicle; the first part or nested subpart found in the
        /// force-default list disables the override.
        /// </summary>
        private bool CanOverrideSnapshot()
        {
            bool allowUsedDebrisSnapshot = true;

            var partsByType = VehicleActor.PartsModule.PartsByType;
            foreach (var part in partsByType)
            {
                var vehiclePart = part.Value;
                if (IsForceDefaultSnapshotPartUsed(vehiclePart))
                {
                    allowUsedDebrisSnapshot = false;
                    break;
                }
            }

            return allowUsedDebrisSnapshot;
        }

        /// <summary>
        /// Recurses through subparts slot by slot, so a listed part anywhere in the tree forces the
        /// default. A null part or a null subpart table ends that branch with false.
        /// </summary>
        private bool IsForceDefaultSnapshotPartUsed(VehicleActorPart vehicleActorPart)
        {
            if (vehicleActorPart == null)
            {
                return false;
            }

            if (Settings.ForceDefaultSnapshotParts.Contains(vehicleActorPart.VehiclePart.UniqueId))
            {
                return true;
            }

            var subparts = vehicleActorPart.SubPartsBySlot;
            if (subparts == null)
            {
                return false;
            }

            foreach (var subpart in subparts)
            {
                var vehiclePart = subpart.Value;

                if (IsForceDefaultSnapshotPartUsed(vehiclePart))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
