/*
 * Training building that collects the engineer training spots, found by child name, on every
 * graphics change. It offers a TrainEmployee contextual option while the shop has at least one
 * resident engineer. Choosing it switches to the TrainCloseUp mode, whose activation creates a
 * temporary "center" child at the building's Center as the close-up target and locks navigation.
 * Deactivation destroys that object and clears the back handler.
 */
using System.Collections.Generic;
using Drasario.Core.UI;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop {
	public class BuildingTrainingCenter : IBuilding {
		#region public static variables
		public static string EngineerTrainingSpotTransformName = "H_Training";
		#endregion public static variables

		/// <summary>
		/// Protected, so only this class and its subclasses can request the training close-up; the
		/// internal value is the nested type's hash code.
		/// </summary>
		protected class BuildingTrainingCenterSelectionMode : IBuilding.IBuildingSelectionMode {
			public static readonly BuildingTrainingCenterSelectionMode TrainCloseUp = new BuildingTrainingCenterSelectionMode(typeof(BuildingTrainingCenterSelectionMode).GetHashCode());

			protected BuildingTrainingCenterSelectionMode(int internalValue) : base(internalValue) {}
		}
	

		#region public properties
		public string EngineerTrainingUIBundlePath {
			get { return _engineerTrainingUIBundlePath; }
			set { _engineerTrainingUIBundlePath = value; }
		}
		[HideInInspector]
		public List<Transform> EngineerTrainingSpots {
			get { return _engineerTrainingSpots; }
		}
		#endregion public properties

		#region private fields
		[SerializeField, HideInInspector]
		private string _engineerTrainingUIBundlePath = "GUI/Prefabs/PerformanceShop/";
		/// <summary>
		/// Rebuilt on every graphics change, with no phase check.
		/// </summary>
		private List<Transform> _engineerTrainingSpots = new List<Transform>();
		/// <summary>
		/// Temporary close-up target; it exists only while the training mode is active.
		/// </summary>
		private Transform _centerTransform;
		#endregion private fields

		#region contextual option management
		public override void FillContextualOptions(ref List<BuildingSelectedSequence.ContextualEntry> contextualOptions) {
			base.FillContextualOptions(ref contextualOptions);

			if (Shop.ResidentEngineers.Count > 0) {
				contextualOptions.Add(new BuildingSelectedSequence.ContextualEntry(BuildingContextualAction.TrainEmployee, TrainAsked));
			}
		}
		#endregion contextual option management

		protected override void Awake() {
			base.Awake();
		}

		public override void OnDestroy() {
			base.OnDestroy();

			_engineerTrainingSpots.Clear();
			_engineerTrainingSpots = null;

			_centerTransform = null;
		}

		protected override void GraphicsChanged() {
			base.GraphicsChanged();

			RefreshTrainingSpots();
		}

		protected override BuildingPhase ComputeMostRationalPhase() {
			return base.ComputeMostRationalPhase();
		}

		#region Building Selection

		protected override void SelectionModeActivated(ref SelectedSequenceData selectionData) {
			if (selectionData.SelectionMode is BuildingTrainingCenterSelectionMode) {
				// The target is created once per activation. Its position is set in world space,
				// so it sits at Center whatever the building's own transform is.
				if (_centerTransform == null) {
					_centerTransform = new GameObject("center").transform;
					_centerTransform.SetParent(transform);
					_centerTransform.position = Center;
				}

				selectionData.SelectedTargetTransform = _centerTransform;
				selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
				selectionData.ActivateCloseUp = true;
				selectionData.CloseUpWantedAt = CloseUpWantedAt;
				selectionData.NavigationPolicy = SelectionNavigationPolicy.Locked;
				selectionData.BuildingPrintNeeded = false;
			}
			else {
				base.SelectionModeActivated(ref selectionData);
			}
		}

		protected override void SelectionModeDeactivated(ref SelectedSequenceData selectionData) {
			if (selectionData.SelectionMode is BuildingTrainingCenterSelectionMode) {
				selectionData.HandleBackFunction = null;
				selectionData.ActivateCloseUp = false;
				if (_centerTransform != null) {
					// DestroyImmediate removes the object right away rather than at frame end, and
					// clearing the field makes the next activation create a new target.
					DestroyImmediate(_centerTransform.gameObject);
					_centerTransform = null;
				}
			} else {
				base.SelectionModeDeactivated(ref selectionData);
			}
		}
		#endregion Building Selection

		#region private methods
		private void RefreshTrainingSpots() {
			EngineerTrainingSpots.Clear();

			// Every descendant named EngineerTrainingSpotTransformName becomes a training spot;
			// clearing first keeps repeated refreshes from duplicating them.
			Transform[] mechanicSpots = transform.FindChildrenRecursively(EngineerTrainingSpotTransformName);
			if (mechanicSpots.Length != 0) {
				EngineerTrainingSpots.AddRange(mechanicSpots);
			}
		}

		private void TrainAsked() {
			// Requests the close-up mode, which SelectionModeActivated recognises by its type.
			ChangeSelectionMode(BuildingTrainingCenterSelectionMode.TrainCloseUp);
		}
		#endregion private methods
	}
}
