/*
 * Keeps a vehicle's stored snapshot image in step with its appearance. Start subscribes to the
 * actor's parts-switched, paint-changed and decals-switched events, then calls the subclass hooks
 * for extra events and for the event that triggers a refresh; OnDestroy undoes all of these. Each
 * appearance change applied to the save marks the snapshot as outdated. UpdateSnapshot is
 * protected, so only subclasses can reach it, and it consumes that mark once. It loads the
 * snapshot from the database when one exists for the save data, and otherwise asks the snapshot
 * taker for a new one. A failed result, meaning a null sprite, is only logged as an error.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.VehicleSnapshot.Helpers;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    [RequireComponent(typeof(VehicleActor))]
    public abstract class IVehicleSnapshotUpdater : MonoBehaviour
    {
        [SerializeField]
        private VehicleActor _vehicleActor;
        /// <summary>
        /// Both modules are obtained with an as cast. If the actor's modules are not these concrete
        /// types, the fields stay null and their events are not subscribed.
        /// </summary>
        private VehicleActorPartsModule _partsModule;
        private VehicleActorCustomizationModule _customizationModule;
        
        /// <summary>
        /// Dirty flag set by the event handlers and cleared by UpdateSnapshot, so several changes
        /// between two calls produce a single refresh.
        /// </summary>
        private bool _waitingUpdateGraphics;

        protected void Start()
        {
            if (_vehicleActor != null)
            {
                _partsModule = _vehicleActor.PartsModule as VehicleActorPartsModule;
                if (_partsModule != null)
                {
                    _partsModule.PartsSwitchedEvent += OnActorPartsSwitched;
                }

                _customizationModule = _vehicleActor.CustomizationModule as VehicleActorCustomizationModule;
                if (_customizationModule != null)
                {
                    _customizationModule.VehiclePaintChangedEvent += OnActorPaintSwitched;
                    _customizationModule.DecalsSwitched += OnActorDecalsSwitched;
                }
                
                // Subclass hooks run only after the base events are subscribed, and only when
                // _vehicleActor is assigned.
                RegisterToAdditionalEvents();
                RegisterToSnapshotUpdateEvent();
            }
        }

        protected virtual void OnDestroy()
        {
            if (_partsModule != null)
            {
                _partsModule.PartsSwitchedEvent -= OnActorPartsSwitched;
                _partsModule = null;
            }

            if (_customizationModule != null)
            {
                _customizationModule.VehiclePaintChangedEvent -= OnActorPaintSwitched;
                _customizationModule.DecalsSwitched -= OnActorDecalsSwitched;
                _customizationModule = null;
            }
            
            // Unlike in Start, these two run even when _vehicleActor was null and nothing was
            // registered, so overrides get an unregister call with no matching register.
            UnregisterFromAdditionalEvents();
            UnregisterToSnapshotUpdateEvent();
        }

        protected abstract void RegisterToSnapshotUpdateEvent();
        
        protected abstract void UnregisterToSnapshotUpdateEvent();

        protected virtual void RegisterToAdditionalEvents()
        {
        }

        protected virtual void UnregisterFromAdditionalEvents()
        {
        }

        protected void UpdateSnapshot()
        {
            if (_vehicleActor != null && _waitingUpdateGraphics)
            {
                // Cleared before the request is issued, so each batch of changes triggers one
                // refresh even if the load or capture finishes later or fails.
                _waitingUpdateGraphics = false;
                IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Updating snapshot !", null);
                
                // An existing snapshot, looked up by the actor's save data, is loaded instead of
                // being captured again.
                if (VehicleSnapshotManager.Instance.SnapshotDatabase.DoesVehicleSnapshotExist(_vehicleActor.SaveData))
                {
                    IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Snapshots exists ! Load updated snapshot", null);

                    VehicleSnapshotManager.Instance.SnapshotDatabase.LoadSnapshot(_vehicleActor.SaveData, OnSnapshotTaken);
                }
                else
                {
                    VehicleSnapshotInfo info = new VehicleSnapshotInfo
                    {
                        VehicleSaveData = _vehicleActor.SaveData,
                        Filename = VehicleSnapshotManager.Instance.ComputeFileName(_vehicleActor.SaveData),
                        VehicleActor = _vehicleActor,
                        SaveSnapshot = VehicleSnapshotSaveAdapter.CanSaveSnapshots()
                    };

                    IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Taking new snapshot", null);
                    VehicleSnapshotManager.Instance.SnapshotTaker.TakeSnapshot(info, OnSnapshotTaken);
                }
            }
        }

        protected void OnActorPartsSwitched(List<VehiclePart> parts, bool applyToSave)
        {
            // Changes not applied to the save are ignored and leave the snapshot untouched.
            if (!applyToSave)
            {
                return;
            }

            bool needUpdate = false;
            // Any cosmetic part in the list sets the flag. An empty list, or one with only
            // non-cosmetic parts, leaves it unchanged.
            for (int i = 0; i < parts.Count; ++i)
            {
                if (parts[i].PartCollection.PartTypeDescription.IsCosmetic())
                {
                    needUpdate = true;
                }
            }
            
            if (_vehicleActor != null && needUpdate)
            {
                IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Parts Switched !", null);
                _waitingUpdateGraphics = true;
            }
        }

        protected void OnActorPaintSwitched(VehicleActorPaintComposition paintComposition, bool applyToSave)
        {
            if (_vehicleActor != null)
            {
                if (!applyToSave)
                {
                    return;
                }

                IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Paints Switched !", null);
                _waitingUpdateGraphics = true;
            }
        }

        protected void OnActorDecalsSwitched(bool applyToSave)
        {
            if (_vehicleActor != null)
            {
                if (!applyToSave)
                {
                    return;
                }
                
                IDrasarioLogger.Log<RacingTags.SnapshotTags.SnapshotDebug>(GetType().Name, "Decals Switched !", null);
                _waitingUpdateGraphics = true;
            }
        }

        /// <summary>
        /// Shared completion callback for both the load path and the capture path. Only failure is
        /// handled here.
        /// </summary>
        private void OnSnapshotTaken(VehicleSaveData saveData, Sprite sprite)
        {
            if (sprite == null)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "An error occured while updating snapshot", null);
            }
        }
    }
}
