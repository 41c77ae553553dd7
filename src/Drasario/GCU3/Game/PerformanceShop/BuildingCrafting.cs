/*
 * Adds a crafting close-up to a car dock building: when the building is working, holds a docked
 * vehicle and the shop grants the PimpVehicles permission, selection picks this mode and points
 * the camera at the docked vehicle with its statistics overlaid. Any other selection mode is
 * handled by BuildingCarDock.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class BuildingCrafting : BuildingCarDock
	{
		public string CraftingModulesInstallationUIBundlePath
		{
			get { return _craftingModulesInstallationUIBundlePath; }
			set { _craftingModulesInstallationUIBundlePath = value; }
		}

		#region IBuilding overrides
		protected override void Awake()
		{
			base.Awake();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
		}
		#endregion IBuilding overrides

		#region ISelectable overrides
		/// <summary>
		/// See ISelectable.GetBestSelectionMode
		/// Derived from IBuilding.GetBestSelectionMode
		/// </summary>
		public override BuildingSelectionMode GetBestSelectionMode()
		{
			// All three conditions must hold; otherwise the dock's own choice is used.
			if (ProfilePhase == BuildingPhase.Functionning
			&& DockedActor != null
			&& IBuilding.Shop.HasPermissions(PermissionFlags.PimpVehicles))
			{
				return BuildingCraftingSelectionMode.CraftingCloseUp;
			}
			return base.GetBestSelectionMode();
		}

		/// <summary>
		/// See ISelectable.Select, SelectionModeActivated
		/// Derived from IBuilding.SelectionModeActivated
		/// </summary>
		protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
		{
			if (selectionData.SelectionMode is BuildingCraftingSelectionMode)
			{
				// Relies on DockedActor being set, which GetBestSelectionMode checks before
				// choosing this mode.
				selectionData.SelectedTargetTransform = DockedActor.transform;
				selectionData.StatisticsUIActor = DockedActor;
				selectionData.StatisticsPolicy = SelectionStatisticsPolicy.Overlay;
				selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.None;
				selectionData.UnmergeActor = true;
				selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
				selectionData.CloseUpWantedAt = CloseUpWantedAt;
				selectionData.ActivateCloseUp = true;
				selectionData.NavigationPolicy = SelectionNavigationPolicy.Back_OutsideSelfCar;
				selectionData.BuildingPrintNeeded = false;
				// Returning here skips the base setup, so the base class does not overwrite these
				// fields.
				return;
			}
			base.SelectionModeActivated(ref selectionData);
		}

		/// <summary>
		/// See ISelectable.Unselect, SelectionModeDeactivated
		/// Derived from IBuilding.SelectionModeDeactivated
		/// </summary>
		protected override void SelectionModeDeactivated(ref SelectedSequenceData selectionData)
		{
			if (selectionData.SelectionMode is BuildingCraftingSelectionMode)
			{
				// Only these fields are reset; the target transform, camera policy, close-up
				// position and navigation policy keep what activation set.
				selectionData.StatisticsUIActor = null;
				selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
				selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.None;
				selectionData.UnmergeActor = false;
				selectionData.HandleBackFunction = null;
				selectionData.ActivateCloseUp = false;
				return;
			}
			base.SelectionModeDeactivated(ref selectionData);
		}
		#endregion ISelectable overrides

		#region private
		/// <summary>
		/// Serialized default, changeable in code through the public property but hidden in the
		/// Inspector.
		/// </summary>
		[SerializeField, HideInInspector] private string _craftingModulesInstallationUIBundlePath = "GUI/Prefabs/PerformanceShop/";

		/// <summary>
		/// Private ISelectable.SelectionMode derived from IBuilding selection max.
		/// </summary>
		protected class BuildingCraftingSelectionMode : BuildingCarDockSelectionMode
		{
			protected BuildingCraftingSelectionMode(int internalValue) : base(internalValue) { }

			/// <summary>
			/// Single shared instance; its internal value is the hash code of this nested type, and
			/// the mode checks above match on the type rather than on that value.
			/// </summary>
			public static readonly BuildingCraftingSelectionMode CraftingCloseUp = new BuildingCraftingSelectionMode(typeof(BuildingCraftingSelectionMode).GetHashCode());
		}
		#endregion private
	}
}
