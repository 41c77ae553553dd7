/*
 * Manages a hiring building that keeps a list of sheltered engineers and shows their count in the
 * scene. Locker anchors and next-locker props are found by child name, and the vertex alpha of a
 * locker-faces mesh shows one face per engineer. _AddToCrew and _FireFromCrew change the list,
 * raise the matching event and repaint the faces, while GraphicsChanged rescans lockers, the
 * custom camera and faces whenever the building is Idle. The HireEmployee contextual option
 * switches to the HireCloseUp selection mode. Its activation aims the camera at the first free
 * locker and shows the next-locker props until the mode is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.UI;
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Game.PerformanceShop {
	public class BuildingHiringCenter : IBuilding {
		#region public static variables

		public static string EngineerLockerTransformName = "H_UI_Locker";
		public static string NextLockerUITransformName = "H_UI_NextLocker";
		public static string NextLockerTransformName = "CasierLockable";
		public static string LockerFacesTransformName = "LockerFaces";
		/// <summary>
		/// Scale that turns a vertex colour's red channel into an integer slot id in
		/// RefreshLockerFaces; a red value of 1 maps to 32.
		/// </summary>
		public static float LockerFacesRComponentPrecision = 32.0f;
	
		#endregion

		#region public class definition

		public class BuildingHiringCenterSelectionMode : IBuilding.IBuildingSelectionMode {
			/// <summary>
			/// Single shared instance; the selection overrides tell modes apart by type checks, and
			/// its internal value is the nested type's hash code.
			/// </summary>
			public static readonly BuildingHiringCenterSelectionMode HireCloseUp = new BuildingHiringCenterSelectionMode(typeof(BuildingHiringCenterSelectionMode).GetHashCode());

			protected BuildingHiringCenterSelectionMode(int internalValue) : base(internalValue) {}
		}

		#endregion

		#region public events

		[HideInInspector]
		public event Action<PerformanceEngineer> EngineerAdded {
			// Removing before adding means a handler subscribed twice is still called only once
			// per event.
			add {
				_engineerAddedEvent -= value;
				_engineerAddedEvent += value;
			}
			remove {
				_engineerAddedEvent -= value;
			}
		}
		[HideInInspector]
		public event Action<PerformanceEngineer> EngineerFired {
			add {
				_engineerFiredEvent -= value;
				_engineerFiredEvent += value;
			}
			remove {
				_engineerFiredEvent -= value;
			}
		}

		#endregion

		#region public properties
		public string EngineerHiringUIBundlePath {
			get { return _engineerHiringUIBundlePath; }
			set { _engineerHiringUIBundlePath = value; }
		}

		public string CustomCameraName {
			get { return _customCameraName; }
			set { _customCameraName = value; }
		}

		[HideInInspector]
		public CameraSpline CustomCamera {
			get { return _customCamera; }
		}

		[HideInInspector]
		public List<PerformanceEngineer> ShelteredEngineers {
			get { return _shelteredEngineers; }
		}
		[HideInInspector]
		public List<Transform> LockersUITransforms {
			get { return _lockersUITransforms; }
		}
		[HideInInspector]
		public List<Transform> NextLockersTransforms {
			get { return _nextLockersTransforms; }
		}
		[HideInInspector]
		public List<Transform> NextLockersUITransforms {
			get { return _nextLockersUITransforms; }
		}
		#endregion

		#region private fields
		[SerializeField, HideInInspector]
		private string _engineerHiringUIBundlePath = "GUI/Prefabs/PerformanceShop/";
		[SerializeField, HideInInspector]
		private string _customCameraName = "";

		/// <summary>
		/// Hired engineers in the order they were added; its Count decides which locker counts as
		/// free and how many locker faces are shown.
		/// </summary>
		private List<PerformanceEngineer> _shelteredEngineers = new List<PerformanceEngineer>();

		/// <summary>
		/// Locker anchors; index i is the slot used for the i-th sheltered engineer when the hire
		/// camera is placed.
		/// </summary>
		private List<Transform> _lockersUITransforms = new List<Transform>();
		private List<Transform> _nextLockersTransforms = new List<Transform>();
		/// <summary>
		/// Camera anchors for lockers that an upgrade would add; left empty at max rank.
		/// </summary>
		private List<Transform> _nextLockersUITransforms = new List<Transform>();

		private List<GTSProfile.GTSResidentEngineerProfile> _availableRecruits = new List<GTSProfile.GTSResidentEngineerProfile>();
		private Color[] _meshColors;

		private CameraSpline _customCamera;

		private Action<PerformanceEngineer> _engineerAddedEvent;
		private Action<PerformanceEngineer> _engineerFiredEvent;
		#endregion

		#region public override methods
		public override bool CanBeDisassembled() {
			// Cannot disassemble these buildings
			return false;
		}
		#endregion

		#region unity methods

		protected override void Awake() {
			base.Awake();
		}

		/// <summary>
		/// Releases the lists, the camera and the event handlers after base teardown; the lists are
		/// nulled, so any later crew or locker call would hit a null list.
		/// </summary>
		public override void OnDestroy() {
			base.OnDestroy();

			_shelteredEngineers.Clear();
			_shelteredEngineers = null;

			_lockersUITransforms.Clear();
			_lockersUITransforms = null;
			_nextLockersTransforms.Clear();
			_nextLockersTransforms = null;
			_nextLockersUITransforms.Clear();
			_nextLockersUITransforms = null;

			_customCamera = null;
			_meshColors = null;

			_availableRecruits.Clear();
			_availableRecruits = null;

			_engineerAddedEvent = null;
			_engineerFiredEvent = null;
		}

		protected void Start() {
			base.Start();

			// The recruit list is rebuilt here and again after construction succeeds.
			RefreshRecruitsDescriptions();
		}

		#endregion

		#region contextual option management
		public override void FillContextualOptions(ref List<BuildingSelectedSequence.ContextualEntry> contextualOptions) {
			base.FillContextualOptions(ref contextualOptions);

			if (IsHireOptionAvailable()) {
				contextualOptions.Add(new BuildingSelectedSequence.ContextualEntry(BuildingContextualAction.HireEmployee, HireAsked));
			}
		}
		#endregion

		#region public methods
		/// <summary>
		/// Appends without a duplicate check, so the same engineer added twice counts twice;
		/// subscribers are notified before the faces are repainted.
		/// </summary>
		public void _AddToCrew(PerformanceEngineer engineer) {
			_shelteredEngineers.Add(engineer);
			if (_engineerAddedEvent != null) {
				_engineerAddedEvent(engineer);
			}
			RefreshLockerFaces();
		}
		public void _FireFromCrew(PerformanceEngineer engineer) {
			// EngineerFired is raised only when the engineer was actually in the list, but the
			// faces are repainted either way.
			if (_shelteredEngineers.Remove(engineer)) {
				if (_engineerFiredEvent != null) {
					_engineerFiredEvent(engineer);
				}
			}
			RefreshLockerFaces();
		}
		#endregion

		#region building state machine
		protected override void GraphicsChanged() {
			base.GraphicsChanged();

			// Locker, camera and face lookups run only in the Idle phase; in other phases the
			// transforms found earlier are kept.
			if (ProfilePhase == BuildingPhase.Idle) {
				RefreshLockers();
				RetrieveCustomCamera();
				RefreshLockerFaces();
			}
		}

		protected override void ConstructionSuccessful() {
			base.ConstructionSuccessful();
			RefreshRecruitsDescriptions();
		}
		#endregion

		#region Selection Mode API Override
		protected override void SelectionModeActivated(ref SelectedSequenceData selectionData) {
			if (selectionData.SelectionMode is BuildingHiringCenterSelectionMode) {
				selectionData.NavigationPolicy = SelectionNavigationPolicy.Locked;
				selectionData.BuildingPrintNeeded = false;

				selectionData.ActivateCloseUp = true;
				// With a spline camera, PutClosestTo places it near the first empty locker.
				// Example: 2 engineers and 4 locker anchors pick LockersUITransforms[2]. With 4
				// engineers it picks the first next-locker anchor if an upgrade is possible, else
				// the last locker via GetLast.
				if (CustomCamera != null) {
					if (!CustomCamera.gameObject.activeSelf) {
						CustomCamera.gameObject.SetActive(true);
					}
					selectionData.CameraPolicy = SelectionCameraPolicy.Specific;
					selectionData.SpecificCamera = CustomCamera.GetComponent<UnityEngine.Camera>();

					Vector3 wantedPosition;
					if (ShelteredEngineers.Count < LockersUITransforms.Count) {
						wantedPosition = LockersUITransforms[ShelteredEngineers.Count].position;
					} else if (NextLockersUITransforms.Count > 0) {
						wantedPosition = NextLockersUITransforms[0].position;
					} else {
						wantedPosition = LockersUITransforms.GetLast().position;
					}
					CustomCamera.PutClosestTo(wantedPosition);
				} 
				else {
					selectionData.SelectedTargetTransform = transform;
					selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
					selectionData.CloseUpWantedAt = CloseUpWantedAt;
				}

				// Upgrade lockers are shown only while this close-up is active; deactivation hides
				// them again.
				UpdateNextLockersVisibility(true);
			} else {
				base.SelectionModeActivated(ref selectionData);
			}
		}

		protected override void SelectionModeDeactivated(ref SelectedSequenceData selectionData) {
			if (selectionData.SelectionMode is BuildingHiringCenterSelectionMode) {
				selectionData.ActivateCloseUp = false;
				selectionData.SpecificCamera = null;
				UpdateNextLockersVisibility(false);
			} else {
				base.SelectionModeDeactivated(ref selectionData);
			}
		}
		#endregion

		#region private methods

		private void RefreshRecruitsDescriptions() {
			_availableRecruits.Clear();
			FillRecruitsDescriptions();

		}
		private void FillRecruitsDescriptions() {

		}

		private void RefreshLockers() {
			LockersUITransforms.Clear();

			// Every descendant named EngineerLockerTransformName becomes a locker slot, in the
			// order FindChildrenRecursively returns.
			Transform[] lockers = transform.FindChildrenRecursively(EngineerLockerTransformName);
			if (lockers.Length != 0) {
				LockersUITransforms.AddRange(lockers);
			}
			RefreshNextLockers();
		}
		private void RefreshNextLockers() {
			NextLockersTransforms.Clear();
			Transform[] nextLockers = transform.FindChildrenRecursively(NextLockerTransformName);
			if (nextLockers.Length != 0) {
				NextLockersTransforms.AddRange(nextLockers);
			}

			// Keeps prop visibility in line with the current mode after a rescan, so props found
			// during an active hire close-up stay shown.
			UpdateNextLockersVisibility(CurrentSelectionMode == BuildingHiringCenterSelectionMode.HireCloseUp);

			NextLockersUITransforms.Clear();
			// At max rank no upgrade-locker anchors are gathered, so the hire camera falls back to
			// the last locker.
			if (UpgradabilityDatas != null && UpgradabilityDatas.Upgradability != BuildingUpgradability.Impossible_MaxRank) {
				Transform[] nextLockersUI = transform.FindChildrenRecursively(NextLockerUITransformName);
				if (nextLockersUI.Length != 0) {
					NextLockersUITransforms.AddRange(nextLockersUI);
				}
			}

		}
		private void UpdateNextLockersVisibility(bool contextVisible) {
			// Props stay hidden when there is no upgradability data or the building is at max
			// rank, whatever the context.
			bool visible = UpgradabilityDatas != null && UpgradabilityDatas.Upgradability != BuildingUpgradability.Impossible_MaxRank && contextVisible;
			for (int i = 0; i < NextLockersTransforms.Count; ++i) {
				NextLockersTransforms[i].gameObject.SetActive(visible);
			}
		}

		private void RefreshLockerFaces() {
			Transform meshTransform = transform.FindChildRecursively(LockerFacesTransformName);
			if (meshTransform != null) {
				MeshFilter meshFilter = meshTransform.GetComponent<MeshFilter>();
				if (meshFilter != null) {
					// MeshFilter.mesh gives this renderer its own mesh instance, so the alpha
					// changes affect only this building.
					int nbVertices = meshFilter.mesh.colors.Length;
					if (_meshColors == null || _meshColors.Length != nbVertices) {
						_meshColors = new Color[nbVertices];
					}
					_meshColors = meshFilter.mesh.colors;

					int engineerId = 0;
					// Each vertex's red channel encodes the slot it belongs to, and the face is
					// shown when its id is at most the engineer count. Example: r = 0.0625 gives
					// 0.0625 * 32 = 2, which is hidden with one engineer and shown with two; id 0
					// is shown even with no engineers.
					for (int i = 0; i < nbVertices; ++i) {
						engineerId = Mathf.RoundToInt(_meshColors[i].r * LockerFacesRComponentPrecision);
						_meshColors[i].a = (engineerId > ShelteredEngineers.Count) ? 0 : 1;
					}

					// Mesh.colors returns a copy, so the edited array must be assigned back for
					// the alpha to take effect.
					meshFilter.mesh.colors = _meshColors;
				}
			}
		}

		private void RetrieveCustomCamera() {
			Transform cameraTransform = transform.FindChildRecursively(CustomCameraName);
			if (cameraTransform != null) {
				_customCamera = cameraTransform.GetComponent<CameraSpline>();
			}
			else {
				// The warning is logged only in the Idle phase; the camera reference is cleared
				// either way.
				if (ProfilePhase == BuildingPhase.Idle) {
					Drasario.Common.Logger.LogWarning(GetType().Name, "No camera transform has been found !");
				}

				_customCamera = null;
			}
		}

		private bool IsHireOptionAvailable() {
			// Hiring needs the HireEngineers permission and an Idle building.
			if (Shop.HasPermissions(PermissionFlags.HireEngineers) && ProfilePhase == BuildingPhase.Idle) {
				return true;
			}
			return false;
		}
		private void HireAsked() {
			// Requests the hire close-up mode, which SelectionModeActivated recognises by its
			// type.
			ChangeSelectionMode(BuildingHiringCenterSelectionMode.HireCloseUp);
		}
		private void HireRecruit(GTSProfile.GTSResidentEngineerProfile hiredProfile, PerformanceEngineer replacedEngineer) {

		}
		#endregion
	}
}
