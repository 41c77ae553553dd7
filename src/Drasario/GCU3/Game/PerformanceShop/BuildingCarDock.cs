/*
 * Manages a performance-shop building that holds at most one docked vehicle actor. Assigning
 * DockedActor snaps the car onto a hotspot inside the building's graphics and stores the car's
 * model UID in the building save data. It then saves both shop save modules and raises the docking
 * events. When the building's graphics are deleted or rebuilt, the car is detached first and
 * re-snapped, either at once or by a coroutine that waits for the new graphics. On reload the
 * saved UID is used to find the car and snap it back, and on destruction during a pending re-snap
 * the car is undocked and a next dock is looked up.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.GCU3.Game.Actor;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Docking also drives the building phase: an Idle building with a docked car reports
    /// Functionning, which in turn enables the close-up selection mode and the upgrade option.
    /// </summary>
    public class BuildingCarDock : IBuilding, ICameraCloseUpBuilding
    {
        #region Enum/Constants
        /// <summary>
        /// Nested selection mode whose single instance, CosmeticCloseUp, is keyed by the hash code
        /// of this type. SelectionModeActivated recognises it by type test, not by value.
        /// </summary>
        public class BuildingCarDockSelectionMode : IBuildingSelectionMode
        {
			public static readonly BuildingCarDockSelectionMode CosmeticCloseUp = new BuildingCarDockSelectionMode(typeof(BuildingCarDockSelectionMode).GetHashCode());
            protected BuildingCarDockSelectionMode(int internalValue) : base(internalValue) { }
        }

        /// <summary>
        /// Looked up recursively under the building transform. SnapVehicleToBuilding falls back to
        /// the building root when it is missing, while TryReSnapDockedVehicle treats a missing
        /// hotspot as a failed re-snap.
        /// </summary>
        public static string BuildingSnapHotspotName = "H_Car";
        /// <summary>
        /// Indexed by the integer value of CarDockType, so the entry order must follow the enum
        /// order. CarDockType.Count is never used as an index.
        /// </summary>
        static string[] CarDockHotspotName = { "H_DockWheel", "H_DockChassis" };
		string _dialogBuildingName = "";
		string _dialogDockedActorName = "";
		#endregion

		#region Serialized Fields
		[SerializeField]
        private bool _actorCarvesNavMesh = false;
        [SerializeField]
        private CarDockType _carDockType = CarDockType.Count;
        [SerializeField]
        private bool _turnWhenRearEngine = false;
        [SerializeField]
        private bool _openEngineHoodWhenDocked = false;
        /// <summary>
        /// Seconds counted by SafeResnapVehicleCoroutine, and only on frames where no graphics load
        /// operation is pending.
        /// </summary>
        [SerializeField]
        private float _automaticRedockDelay = 0.5f;
		[SerializeField]
		private CameraCloseUpTransformFollower _cameraCloseUpTransformFollower;
		[Header("Kit & Customization")]
		[SerializeField]
        private int _fixedKitTag = -1;
        #endregion

        #region Runtime Fields
        Drasario.Racing.Actor.VehicleActor.VehicleActor _dockedActor = null;
        bool _vehicleLocked = false;
        /// <summary>
        /// Non-null only while a delayed re-snap is running, which is also the time the docked car
        /// sits unparented. OnDestroy uses it as the sign that the car must be handed on.
        /// </summary>
        Coroutine _dockBackCoroutine = null;
        #endregion

        #region Events
        /// <summary>
        /// Unlike the two events below, adding here does not remove first, so a handler added twice
        /// is called twice.
        /// </summary>
        Action<IActor> _dockedActorChangedEvent = null;
        [HideInInspector]
        public event Action<IActor> DockedActorChanged
        {
            add
            {
                _dockedActorChangedEvent += value;
            }
            remove
            {
                _dockedActorChangedEvent -= value;
            }
        }

        Action<IActor> _actorDockedEvent = null;
        /// <summary>
        /// Event triggered when actor has been docked into the building
        /// </summary>
        [HideInInspector]
        public event Action<IActor> ActorDockedEvent
        {
            add
            {
                // Removing before adding keeps a handler that subscribes repeatedly in the list
                // only once.
                _actorDockedEvent -= value;
                _actorDockedEvent += value;
            }
            remove
            {
                _actorDockedEvent -= value;
            }
        }

        Action _actorUndockedEvent = null;
        /// <summary>
        /// Event triggered when actor has been undocked from the building
        /// </summary>
        [HideInInspector]
        public event Action ActorUndockedEvent
        {
            add
            {
                _actorUndockedEvent -= value;
                _actorUndockedEvent += value;
            }
            remove
            {
                _actorUndockedEvent -= value;
            }
        }
        #endregion

        #region Properties
        public CarDockType CarDockType
        {
            get
            {
                return _carDockType;
            }
            set
            {
                _carDockType = value;
            }
        }
        public bool ActorCarvesNavMesh
        {
            get
            {
                return _actorCarvesNavMesh;
            }
            set
            {
                _actorCarvesNavMesh = value;
            }
        }
        public bool TurnWhenRearEngine
        {
            get
            {
                return _turnWhenRearEngine;
            }
            set
            {
                _turnWhenRearEngine = value;
            }
        }
        public float AutomaticRedockDelay
        {
            get
            {
                return _automaticRedockDelay;
            }
            set
            {
                _automaticRedockDelay = value;
            }
        }
        [HideInInspector]
        public Drasario.Racing.Actor.VehicleActor.VehicleActor DockedActor
        {
            get
            {
                return _dockedActor;
            }
            set
            {
                SetDockedActor(value);
            }
        }
        [HideInInspector]
        public virtual bool VehicleLocked
        {
            get
            {
                return _vehicleLocked;
            }
            set
            {
                _vehicleLocked = value;
            }
        }
        [HideInInspector]
        public UniqueId ProfileDockedUID
        {
            get
            {
                // Holds the model description UID written by SnapVehicleToBuilding. It is
                // UniqueId.Invalid when nothing is docked.
                return BuildingSaveData.DockedVehicleModelUID;
            }
        }
        public CameraCloseUp CameraCloseUp
        {
            get
            {
                return _cameraCloseUpTransformFollower.CameraCloseUp;
            }
        }
        public CameraCloseUpTransformFollower CameraCloseUpTransformFollower
        {
            get
            {
                return _cameraCloseUpTransformFollower;
            }
        }
        #endregion

        #region Unity Lifecycle
        public override bool CanBeDisassembled()
		{
            if (!base.CanBeDisassembled())
                return false;

            return true;
        }
        public virtual bool CanVehicleBeGrabbed()
        {
            // Grabbing needs both an unlocked vehicle and the shop's MoveCars permission.
            return !VehicleLocked && IBuilding.Shop.HasPermissions(PermissionFlags.MoveCars);
        }
        public virtual bool CanDockVehicle()
        {
            // Docking is refused unless the building is Idle, empty and not locked.
            return ProfilePhase == BuildingPhase.Idle && DockedActor == null && !IsCurrentlyLocked();
        }
        public override void OnDestroy()
        {
            // A running re-snap means the car is currently detached from this building. Unless it
            // is handed on before the graphics go, it would be left floating with a stale dock.
            if (_dockBackCoroutine != null)
            {
                StopCoroutine(_dockBackCoroutine);
                _dockBackCoroutine = null;
                // Runs before the event fields are cleared, so the undock path can still raise
                // events raised before its first await.
                PreserveDockedActor();
            }

            base.OnDestroy();
            _dockedActor = null;
            _dockedActorChangedEvent = null;
            _actorDockedEvent = null;
            _actorUndockedEvent = null;
        }

        protected override bool ConstructFromProfile()
        {
            bool constructed = base.ConstructFromProfile();

            // A saved UID that no longer matches any shop vehicle is cleared, so the save stops
            // pointing at a missing car.
            if (ProfileDockedUID != UniqueId.Invalid)
            {
                IActor restoredActor = IBuilding.Shop.FindVehicleByUID(ProfileDockedUID);
                if (restoredActor != null)
                {
                    // ReSnapVehicle recomputes the phase itself, so the phase is only computed
                    // directly in the branch without a docked car.
                    ReSnapVehicle(restoredActor);
                }
                else
                {
                    Debug.LogError("A docked car (" + ProfileDockedUID.ToString() + ") could not be found when reloading " + this + "!");
                    BuildingSaveData.DockedVehicleModelUID = UniqueId.Invalid;
                }
            }
            else
            {
                ProfilePhase = ComputeMostRationalPhase();
            }

            return constructed;
        }

        protected override bool DeleteGraphics()
        {
            Transform piggyGraphicsParent = null;
            // The car hangs under a hotspot inside the graphics. Detaching it first keeps it from
            // being deleted along with them.
            if (DockedActor != null)
            {
                piggyGraphicsParent = DockedActor.transform.parent;
                DockedActor.transform.parent = null;
            }

            bool destructed = base.DeleteGraphics();

            // If deletion failed the car goes back under its old parent. The Equals(null) test
            // also catches a parent Unity has already destroyed. After a successful deletion the
            // car stays at the scene root until a re-snap.
            if (!destructed && piggyGraphicsParent != null && !piggyGraphicsParent.Equals(null))
            {
                DockedActor.transform.parent = piggyGraphicsParent;
            }
            return destructed;
        }
        protected override void GraphicsChanged()
        {
            base.GraphicsChanged();

            if (_dockedActor != null)
            {
                // Any earlier re-snap attempt targets outdated graphics, so it is stopped before
                // trying against the new ones.
                if (_dockBackCoroutine != null)
                {
                    StopCoroutine(_dockBackCoroutine);
                    _dockBackCoroutine = null;
                }

				// An immediate re-snap fails when the snap hotspot is not yet present, in which
				// case the delayed coroutine takes over.
				if (!TryReSnapDockedVehicle())
					TryScheduleResnapVehicle();
			}
        }
        #endregion

        #region Profile
        #endregion

        #region Devices
        protected override BuildingPhase ComputeMostRationalPhase()
		{
            BuildingPhase mostRational = base.ComputeMostRationalPhase();
            // Example: base returns Idle and a car is docked, so the result is Functionning. Any
            // other base phase passes through unchanged.
            if (mostRational == BuildingPhase.Idle && DockedActor != null)
            {
                return BuildingPhase.Functionning;
            }
            return mostRational;
        }
		public override void FillContextualOptions(ref List<BuildingSelectedSequence.ContextualEntry> contextualOptions)
		{
			base.FillContextualOptions(ref contextualOptions);

			// Upgrade
			if (contextualOptions.Exists(entry => entry._action == BuildingContextualAction.UpgradeBuilding) == false && ProfilePhase == BuildingPhase.Functionning && CanBeUpgraded() && UpgradabilityDatas.Upgradability != BuildingUpgradability.Impossible_MaxRank)
				contextualOptions.Add(new BuildingSelectedSequence.ContextualEntry(BuildingContextualAction.UpgradeBuilding, UpgradeAsked, UpgradeText, BuildingSelectedSequence.ContextualParameters.OnlyWithMainDevice));
		}

        protected override Type GetWantedSelectableType()
        {
            return typeof(Type);
        }
        public override BuildingSelectionMode GetBestSelectionMode()
        {
            BuildingSelectionMode superBest = base.GetBestSelectionMode();
            // Functionning here normally means a car is docked, so close-up is offered only for an
            // occupied dock and only with the CloseUpParkedCars permission.
            if ((ProfilePhase == BuildingPhase.Functionning) && IBuilding.Shop.HasPermissions(PermissionFlags.CloseUpParkedCars))
            {
                return BuildingCarDockSelectionMode.CosmeticCloseUp;
            }
            else
            {
                return superBest;
            }
        }
        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
			BuildingSelectionMode mode = selectionData.SelectionMode;
			if (mode is BuildingCarDockSelectionMode)
            {
                // Without a docked car the close-up has no target transform and the statistics
                // actor is null.
                selectionData.SelectedTargetTransform = DockedActor != null ? DockedActor.transform : null;
                selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
                selectionData.ActivateCloseUp = true;
                selectionData.CloseUpWantedAt = CloseUpWantedAt;

                selectionData.StatisticsUIActor = DockedActor;
                selectionData.StatisticsPolicy = SelectionStatisticsPolicy.World;
                selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.Show;
                selectionData.UnmergeActor = true;
                selectionData.NavigationPolicy = SelectionNavigationPolicy.Back_OutsideSelfCar;
            }
            else
            {
                base.SelectionModeActivated(ref selectionData);
            }
        }
		#endregion

		#region UI

		/// <summary>
		/// Empty virtual hook that subclasses can override.
		/// </summary>
		public virtual void CancelPartFocusingView()
        {
            return;
        }
        public void SetCloseUpViewActive(bool enable)
        {
            _cameraCloseUpTransformFollower.CameraCloseUp.gameObject.SetActive(enable);
        }
		#endregion

		#region Functional Helpers
		async void SetDockedActor(Drasario.Racing.Actor.VehicleActor.VehicleActor actor)
        {
            // Assigning the same actor is a no-op. This is what ends the nested call made when
            // SnapVehicleToBuilding assigns DockedActor.
            if (actor != _dockedActor)
            {
                Drasario.Racing.Actor.VehicleActor.VehicleActor preceedingDockedActor = _dockedActor;
                // The field is set before any other step so that calls made further down already
                // see the new car.
                _dockedActor = actor;

                VehicleEngineHoodOpenerActorModule engineOpenerModule;
                // The hood of the previous car is closed only when this dock is set to open hoods.
                if (_openEngineHoodWhenDocked && (preceedingDockedActor != null) && preceedingDockedActor.TryGetFirstModule<VehicleEngineHoodOpenerActorModule>(out engineOpenerModule))

                {
                    engineOpenerModule.CloseEngineHood();
                }

                if (actor != null)
                {
                    ProfilePhase = ComputeMostRationalPhase();
                    // SnapVehicleToBuilding is async void and returns at its first unfinished
                    // await. DockedActorChanged can therefore fire before ActorDockedEvent.
                    SnapVehicleToBuilding(actor);
                    OnDockedActorChanged(preceedingDockedActor);
                }
                else
                {

                    // The UID is cleared before saving so both save modules record the dock as
                    // empty.
                    BuildingSaveData.DockedVehicleModelUID = UniqueId.Invalid;
                    ProfilePhase = ComputeMostRationalPhase();
                    await TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().TrySave();
                    await TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().TrySave();
                    _actorUndockedEvent?.Invoke();
                }

                // In the undock branch this is raised only after both saves have finished.
                if (_dockedActorChangedEvent != null)
                    _dockedActorChangedEvent(_dockedActor);

            }
        }
		private void ReSnapVehicle(IActor vehicleActor)
		{
			// Unparenting first gives SnapVehicleToBuilding a clean start. This method also serves
			// as the CreationCompletedEvent handler, so a car finished later gets docked again.
			vehicleActor.transform.SetParent(null);
			SnapVehicleToBuilding(vehicleActor);
			ProfilePhase = ComputeMostRationalPhase();
		}
		async void SnapVehicleToBuilding(IActor actor)
		{
			// With the car at the origin and unrotated, its dock point's world pose equals that
			// point's pose relative to the car root.
			actor.transform.position = Vector3.zero;
			actor.transform.rotation = Quaternion.identity;

			Transform buildingSnapHotspot = transform.FindChildRecursively(BuildingSnapHotspotName);
			if (buildingSnapHotspot == null)
			{
				Debug.Log("This building is a Car Dock (" + this + "), but has no hotspot named " + BuildingSnapHotspotName);
				// Falls back to the building root, so the car still docks, only at the building's
				// own origin.
				buildingSnapHotspot = transform;
			}

			Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor = actor as Drasario.Racing.Actor.VehicleActor.VehicleActor;
			if (vehicleActor == null)
			{
				Drasario.Common.Logger.LogError(GetType().Name, "Actor is not VehicleActor");
				return;
			}

			CarDockType dockType = ComputeDockType(buildingSnapHotspot);
			Transform dockOnCarHotspot = RetrieveDockOnCar(vehicleActor, dockType);

			// Adjust dock relative to dock point
			Vector3 deltaPosFromDock = -dockOnCarHotspot.position;
			// Example: a dock point at (0, 0, 1.5) on the car with no rotation gives a local
			// position of (0, 0, -1.5) under the hotspot, so the dock point lands on the hotspot.
			Quaternion deltaRotToDock = Quaternion.Inverse(dockOnCarHotspot.rotation);

			if (TurnWhenRearEngine && vehicleActor.VehicleModel.VehicleDescription.Gameplay.EngineLocation == Drasario.Racing.Catalogs.EngineLocation.Rear)
			{
				// Right-multiplied, so the half turn is about the up axis of the car's own local
				// frame.
				deltaRotToDock *= Quaternion.AngleAxis(180.0f, Vector3.up);
			}

			// The car is parented before the first await, which is why TryReSnapDockedVehicle can
			// check the parent right after calling.
			vehicleActor.transform.SetParent(buildingSnapHotspot, false);
			vehicleActor.transform.localPosition = deltaPosFromDock;
			vehicleActor.transform.localRotation = deltaRotToDock;

			Vector3 curveCloseUpPos = _cameraCloseUpTransformFollower.CameraCloseUp.transform.localPosition;
			Quaternion curveCloseUpRot = _cameraCloseUpTransformFollower.CameraCloseUp.transform.localRotation;

			// Now that we have the rotation of the car, defince the CloseUp parent 
			_cameraCloseUpTransformFollower.transform.rotation = vehicleActor.transform.rotation;

			// Now that we have this snapped position, replace the CloseUpCurve parent 
			_cameraCloseUpTransformFollower.FollowTransform(buildingSnapHotspot);

			BuildingSaveData.DockedVehicleModelUID = vehicleActor.SaveData.ModelDescUniqueID;

			await TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().TrySave();
			await TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().TrySave();

			BuildingCarDockActorModule module;
			// On this return the UID and saves above are already done, but CurrentDock and
			// DockedActor are not set.
			if (!vehicleActor.TryGetFirstModule(out module))
			{
				Drasario.Common.IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, "Couldn't retrieve BuildingCarDockActorModule on vehicleActor " + vehicleActor.name, null);
				return;
			}
			module.CurrentDock = this;

			// When this car is not yet the docked one, the setter runs SetDockedActor, which snaps
			// it again and raises DockedActorChanged. Otherwise it returns at once.
			DockedActor = vehicleActor;
			RefreshFixedKit();

			VehicleEngineHoodOpenerActorModule engineOpenerModule;
			if (_openEngineHoodWhenDocked && vehicleActor.TryGetFirstModule<VehicleEngineHoodOpenerActorModule>(out engineOpenerModule))
				engineOpenerModule.OpenEngineHood();

			if (Drasario.Common.Utils.IsActionValid(ref _actorDockedEvent))
				_actorDockedEvent(vehicleActor);
		}
        protected virtual void OnDockedActorChanged(IActor previouslyDockedActor)
        {
            // Overrides should call this base so the fixed kit is still refreshed.
            RefreshFixedKit();
        }

        void RefreshFixedKit()
        {
            if (_dockedActor == null)
            {
                return;
            }
        }
        private CarDockType ComputeDockType(Transform carSnap)
        {
            // A CustomCarDock on the hotspot lets one building mix dock types per hotspot.
            CustomCarDock customDock = carSnap?.gameObject?.GetComponentNoAlloc<CustomCarDock>();
            if (customDock != null)
            {
                return customDock.OverrideCarDockType;
            }
            else
            {
                return _carDockType;
            }
        }
        private Transform RetrieveDockOnCar(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor, CarDockType dockType)
        {
            if (dockType == CarDockType.Count)
            {
                return vehicleActor.transform;
            }

            // Example: CarDockType 1 looks up "H_DockChassis" anywhere under the car.
            Transform dockOnCarHotspot = vehicleActor.transform.FindChildRecursively(CarDockHotspotName[(int)dockType]);
            if (dockOnCarHotspot == null)
            {
                dockOnCarHotspot = vehicleActor.transform;
                // A car still being built may not have its dock points yet. Each call made before
                // creation completes adds one ReSnapVehicle subscription.
                if (!vehicleActor.Builder.IsCreationComplete)
                {
                    vehicleActor.Builder.CreationCompletedEvent += ReSnapVehicle;
                }
                else
                {
                    Debug.Log("This building wants to dock a car by its " + CarDockHotspotName[(int)dockType] + ", but no transform with that name was found in the car !");
                }
            }

            return dockOnCarHotspot;
        }

        #region Re Snap Car
        void TryScheduleResnapVehicle()
        {
            if (DockedActor != null)
            {
                // Only one delayed re-snap runs at a time. The car is unparented so later graphics
                // deletion cannot take it along.
                if (_dockBackCoroutine == null)
                {
                    DockedActor.transform.parent = null;
                    _dockBackCoroutine = StartCoroutine(SafeResnapVehicleCoroutine());
                }
            }
        }
        IEnumerator SafeResnapVehicleCoroutine()
        {
            float elapsedTime = 0;
            bool dockedBack = false;
            // Starting with the current graphics means only a later replacement is tried, since
            // GraphicsChanged already failed with these.
            GameObject triedGraphics = Graphics;
            // The loop stops when the delay has run out, the car is undocked, or a re-snap
            // succeeds. At 60 frames per second, a 0.5 second delay is about 30 frames without
            // pending loads.
            while ((elapsedTime < _automaticRedockDelay) && _dockedActor != null && !dockedBack)
            {
                yield return null; // Wait one frame to be sure that our graphics have been entirely deleted
                if ((CurrentLoadOperation == null || CurrentLoadOperation.IsDone)) // Wait for the graphics to enter the user's intentionnal delay
                {
                    elapsedTime += Time.deltaTime;
                    if (Graphics != null && !Graphics.Equals(triedGraphics))
                    {
                        triedGraphics = Graphics;
                        dockedBack = TryReSnapDockedVehicle();
                    }
                }
            }

            _dockBackCoroutine = null;
        }
        private bool TryReSnapDockedVehicle()
        {
            if ((_dockedActor != null) && transform.FindChildRecursively(BuildingSnapHotspotName) != null)
            {
                ReSnapVehicle(_dockedActor);
                // Success means the snap left the car parented, which is true once the hotspot
                // exists.
                return _dockedActor.transform.parent != null;
            }

            return false;
        }

		bool PreserveDockedActor()
		{
			if (DockedActor != null)
			{
				// Retrieve candidates
				List<Pair<Drasario.GCU3.Game.Save.GCU3BuildingDockableSaveData, PerformanceShopHelper.VehicleDockPolicy>> dockCandidates = PerformanceShopHelper.RetrieveAllDockCandidates(IBuilding.Shop.PerformanceShopSaveData, (int)DockedActor.VehicleModel.UniqueId);

                BuildingCarDock nextDock = null;
                IActor movedDockedActor = DockedActor;

				// Find in such candidates, the keep in there
				for (int candIdx = 0; candIdx < dockCandidates.Count; candIdx++)
				{
					if (dockCandidates[candIdx].Second == PerformanceShopHelper.VehicleDockPolicy.Dock_OnEmpty)
					{
						nextDock = IBuilding.Shop.FindBuildingByUID(dockCandidates[candIdx].First.BlueprintUID) as BuildingCarDock;
                    }
				}

				PlayCarMovedDialog(movedDockedActor, nextDock);

				// This will reset the DockedUID
				DockedActor = null;

                // Reports whether a car was present. OnDestroy ignores this value.
                return true;
            }
			return false;
		}

		void PlayCarMovedDialog(IActor movedCar, BuildingCarDock targetBuilding)
		{
        }
        #endregion
        #endregion
    }
}
