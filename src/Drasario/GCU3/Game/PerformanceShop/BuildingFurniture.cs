/*
 * Places furniture and decoration pieces, either on grid cells through the base construction path
 * or on a named hotspot transform of another building. At the first completion or graphics refresh
 * of its own, it builds a box collider from its opaque renderers and records the offset from pivot
 * to graphic centre, which SetPositionAccordingToOrientation uses to centre the graphic on a
 * target point. From Instantiated until Disassemble or OnDestroy it listens to shop events, so a
 * hooked piece is taken apart when its host is deleted and hidden while the host is under
 * construction. A hotspot link is stored as one "building id/hotspot name" string.
 */
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using UnityEngine;

using System;
using System.Collections.Generic;

namespace Drasario.GCU3.Game.PerformanceShop
{
	using Engineers;
	using Drasario.GCU3.UI;
	using Input;
	using Debug = UnityEngine.Debug;

	public class BuildingFurniture : IBuilding
	{
		/// <summary>
		/// Height given to the collider in GenerateCollider when this piece carries hotspots of its
		/// own, keeping the box flat against the ground.
		/// </summary>
		private static readonly float SpotMaximumAltitude = 0.2f;

		#region public
		[HideInInspector] public bool ProfileHookedOnHotspot { get { return false; } private set { } }
		[HideInInspector] public string ProfileHotspotID { get { return string.Empty; } private set { } }
		[HideInInspector] public Transform Hotspot { get { return _hotspot; } set { _hotspot = value; } }
		[HideInInspector] public IBuilding BuildingHookedOn { get { return _buildingHookedOn; } }
		[HideInInspector] public string HotspotName { get { return _hotspotName; } }
		[HideInInspector] public Vector3 LocalPivotToGraphicCenterOffset { get { return _localPivotToGraphicCenterOffset; } set { _localPivotToGraphicCenterOffset = value; } }

		[HideInInspector] public bool IsMerged { get { return _mergePreventers.Count == 0; } }

		/// <summary>
		/// A hooked piece keeps its world pose under the lift parent, drops its host link and marks
		/// its engineer spots inaccessible instead of taking the base lift.
		/// </summary>
		public override void Lift(Transform liftParent)
		{
			if (ProfileHookedOnHotspot)
			{
				transform.SetParent(liftParent, true);
				_buildingHookedOn = null;
				ChangeEngineerSpotsState(EngineerPOIStatus.Invalid_Inaccessible);
				return;
			}
			base.Lift(liftParent);
		}

		public void TryConstructFurniture(bool hookedOnHotspot, BuildingOrientation orientation, IBuilding workshop = null, string hotspotName = "", GridCell cell = null, Action<bool> constructionSuccess = null)
		{
			// A building whose save data is not yet in the shop's list is treated as being
			// restored.
			bool isRestore = !IBuilding.Shop.PerformanceShopSaveData.Buildings.Contains(BuildingSaveData);
			ProfileHookedOnHotspot = hookedOnHotspot;
			if (hookedOnHotspot)
			{
				// An empty name or a missing host ends with constructionSuccess(false) before the
				// stored hotspot name or host is changed.
				if (hotspotName.CompareTo("") == 0 || workshop == null)
				{
					Debug.LogError("Trying to build a furniture in a hotspot without providing a valid hotspotID or a workshop.");
					if (constructionSuccess != null) constructionSuccess(false);
					return;
				}
				_hotspotName = hotspotName;
				_buildingHookedOn = workshop;
				// Picks the first hotspot whose name matches exactly; without a match Hotspot
				// keeps its previous value.
				for (int i = 0; i < _buildingHookedOn.BuildingHotspots.Count; ++i)
				{
					if (_buildingHookedOn.BuildingHotspots[i].name.CompareTo(_hotspotName) == 0)
					{
						Hotspot = _buildingHookedOn.BuildingHotspots[i];
						break;
					}
				}
				// Example: if the workshop id prints as A1 and the hotspot is Seat, the ID is
				// "A1/Seat", which RetrieveBuildingInformations splits back at the slash.
				ProfileHotspotID = workshop.BuildingUId.ToString() + '/' + hotspotName;
				ProfileOrientation = orientation;
				ProfileMainCell = IBuilding.Shop.Grid.GetCellAtPosition(Hotspot.position);
				transform.SetParent(Hotspot, true);
				RefreshBounds(orientation);
				ChangeEngineerSpotsState(EngineerPOIStatus.Valid);
				// On this path constructionSuccess is never called.
				if (isRestore || ProfilePhase == BuildingPhase.Disassembled) //furniture restored from save, does not do the regular OnDrop because it sequence context stuff
					return;
				if (constructionSuccess != null)
					constructionSuccess(true);
			}
			else
			{
				// A lone slash marks a piece with no host; ConstructFromProfile treats it like an
				// empty ID.
				ProfileHotspotID = "/";
				TryConstruct(cell, orientation, true, constructionSuccess);
			}
		}

		public bool CanBeMerged()
		{
			BuildingBlueprintRanked profileRankedBP = ProfileBlueprint as BuildingBlueprintRanked;
			switch (profileRankedBP.FurnitureExtension.FurnitureMergePolicy)
			{
				case FurnitureBlueprintExtension.MergePolicy.Never:
					return false;

				case FurnitureBlueprintExtension.MergePolicy.Always:
					return true;

				default:
					return true;
			}
		}

		public void AddMergePreventer(object preventer)
		{
		}

		public void RemoveMergePreventer(object preventer)
		{
		}

		/// <summary>
		/// Rotates first, then subtracts the offset turned into world space by the new rotation and
		/// the hierarchy's scale, so the graphic centre, not the pivot, lands on position; with an
		/// offset of (0.5, 0, 0) and no rotation or scale, the pivot ends up 0.5 below position on
		/// x.
		/// </summary>
		public void SetPositionAccordingToOrientation(Vector3 position, BuildingOrientation orientation)
		{
			transform.localRotation = IBuilding.Orientations[(int)orientation];
			transform.position = position - transform.TransformVector(LocalPivotToGraphicCenterOffset);
			RefreshBounds(orientation);
		}
		#endregion public

		#region ISelectable overriddes

		#region capacity data methods

		public override void FillContextualOptions(ref List<BuildingSelectedSequence.ContextualEntry> contextualOptions)
		{
			base.FillContextualOptions(ref contextualOptions);
		}
		#endregion capacity data methods
		#endregion ISelectable overriddes

		#region IBuilding overrides

		public override bool RequiresBuilder()
		{
			return false;
		}
		/// <summary>
		/// A hooked piece needs a parsed hotspot ID and then attaches through
		/// ConstructFromProfileOnHotspot; a grid piece first recomputes its phase with
		/// ComputeMostRationalPhase and then takes the base path.
		/// </summary>
		protected override bool ConstructFromProfile()
		{
			if (ProfileHookedOnHotspot)
			{
				if (ProfileHotspotID == string.Empty || ProfileHotspotID == "/")
				{
					ProfileHookedOnHotspot = false;
					return false;
				}

				RetrieveBuildingInformations();

				return ConstructFromProfileOnHotspot();
			}
			else
			{
				ProfilePhase = ComputeMostRationalPhase();
				return base.ConstructFromProfile();
			}
		}

		protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
		{
			RefreshBounds(ProfileOrientation);//Otherwise, if the furniture is first constructed as "decoration", then merged, then destructed and keep "PreventMerge", the renderer wont be updated, and will cause weird persistent glitch
			base.SelectionModeActivated(ref selectionData);
		}

		/// <summary>
		/// Projects the box collider onto the ground: the centre is the box centre in world space
		/// with y set to 0, and the size is the collider's world-space bounds, which already
		/// include rotation, so orientation is not read. Expects _collider to be a BoxCollider, as
		/// GenerateCollider makes it.
		/// </summary>
		protected override void ComputeInternalBounds(BuildingOrientation orientation)
		{
			Vector3 boxCenterInWorld = transform.TransformPoint((_collider as BoxCollider).center);
			_groundBounds.center = new Vector3(boxCenterInWorld.x, 0f, boxCenterInWorld.z);
			_groundBounds.size = _collider.bounds.size;
		}

		/// <summary>
		/// Drops the furniture/decoration
		/// </summary>
		protected override void Drop()
		{
			// A hooked piece stays on its hotspot, so only its engineer spots are made valid and
			// the base grid drop is skipped.
			if (ProfileHookedOnHotspot)
			{
				ChangeEngineerSpotsState(EngineerPOIStatus.Valid);
				return;
			}
			base.Drop();
		}

		/// <summary>
		/// Asks the building to be moved, can only be called from IBuilding.Sequence.IsMovable(). This will change the current sequence.
		/// </summary>
		protected override void MoveAsked()
		{
		
			// Unwinds the sequence stack down to the free-roam sequence, then pushes a placement
			// sequence prepared for this piece.
			while( IBuilding.Shop.Sequencer.PeekSequence != IBuilding.Shop.GetSequence<FreeRoamSequence>() )
			{
				IBuilding.Shop.Sequencer.PopSequence();
			}
			BuildingPlacementSequence seq = IBuilding.Shop.GetSequence<BuildingPlacementSequence>();
			seq.InitBeforeStart(this);
			IBuilding.Shop.Sequencer.PushSequence(seq);
		}

		protected override void Disassemble()
		{
			if (IBuilding.Shop != null)
			{
				// Unhooks the shop events first, so no host update reaches a piece being taken
				// apart.
				IBuilding.Shop.BuildingUpdated -= OnHookedBuildingUpdated;
				IBuilding.Shop.ShopStarted -= OnHookedBuildingUpgraded;
			}
			CanBeMerged();
			base.Disassemble();
		}

		protected override void Instantiated()
		{
			base.Instantiated();
			// One-shot: OnBuildingUpdated removes this handler at the first completion or graphics
			// refresh.
			this.BuildingUpdated += OnBuildingUpdated;
			IBuilding.Shop.BuildingUpdated += OnHookedBuildingUpdated;
			IBuilding.Shop.ShopStarted += OnHookedBuildingUpgraded;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			this.BuildingUpdated -= OnBuildingUpdated;
			if (IBuilding.Shop != null)
			{
				IBuilding.Shop.BuildingUpdated -= OnHookedBuildingUpdated;
				IBuilding.Shop.ShopStarted -= OnHookedBuildingUpgraded;
			}
			_ongoingEntertainedEngineer = null;
			_hotspot = null;
			_buildingHookedOn = null;
			_mergePreventers.Clear();
			_mergePreventers = null;
		}
		#endregion IBuilding overrides

		public override bool CanBeSelected()
		{
			return false;
		}

		#region private
		private Transform _hotspot;
		private IBuilding _buildingHookedOn;

		private Drasario.Core.UniqueId _buildingID = Drasario.Core.UniqueId.Invalid;
		private string _hotspotName = "";
		private Vector3 _localPivotToGraphicCenterOffset = Vector3.zero;
		private PerformanceEngineer _ongoingEntertainedEngineer;

		private List<object> _mergePreventers = new List<object>();

		#region private methods
		/// <summary>
		/// Construct the furniture based on a preset
		/// </summary>
		/// <returns>The from profile</returns>
		private bool ConstructFromProfileOnHotspot()
		{
			bool bCanBeConstructedOnHotspot = false;

			if (_buildingHookedOn != null)
			{
				// While the host is being built, the piece is parked under the grid root and
				// hidden, yet counts as constructed; OnHookedBuildingUpgraded does the same on
				// shop start.
				if (_buildingHookedOn.ProfilePhase.IsUnderConstruction())
				{
					//Block integration until the main building isn't construct or disassembled
					AddMergePreventer(_buildingHookedOn);
					transform.SetParent(IBuilding.Shop.Grid.Transform);
					gameObject.SetActive(false);
					bCanBeConstructedOnHotspot = true;
				}
				else
				{
					for (int i = 0; i < _buildingHookedOn.BuildingHotspots.Count; ++i)
					{
						if (_buildingHookedOn.BuildingHotspots[i].name.CompareTo(_hotspotName) == 0)
						{
							Hotspot = _buildingHookedOn.BuildingHotspots[i];
							transform.SetParent(Hotspot);
							SetPositionAccordingToOrientation(Hotspot.position, ProfileOrientation);
							bCanBeConstructedOnHotspot = true;
							break;
						}
					}
				}
			}
			if (bCanBeConstructedOnHotspot)
			{
                RefreshBounds(BuildingOrientation.Normal);
				return true;
			}
			Debug.Log("[BuildingFurniture] Couldn't find hotpost.");
			return false;
		}

		/// <summary>
		/// Builds a box collider around the renderers whose shader name contains "Opaque",
		/// replacing any collider already on the object; if none qualify, the existing collider
		/// stays.
		/// </summary>
		private void GenerateCollider()
		{
			if (Graphics != null)
			{
				string shaderType = "Opaque";
				//Generate box collider for integration
				MeshFilter[] renderObjects = Graphics.GetComponentsInChildren<MeshFilter>(true);
				MeshRenderer[] renderers = Graphics.GetComponentsInChildren<MeshRenderer>(true);
				bool bBoundsInitialized = false;

				Bounds overallBounds = new Bounds();
				Bounds currentBounds = new Bounds();
				for (int i = 0; i < renderObjects.Length; ++i)
				{
					// The MeshFilter and MeshRenderer arrays are read at the same index, so each
					// child is expected to carry both, in the same order.
					if (renderers[i].sharedMaterial.shader.name.Contains(shaderType))
					{
						// Bounds are converted into the object's local space, to fit the collider's
						// local centre and size.
						currentBounds = WorldToLocalBounds(renderers[i].bounds);

						if (bBoundsInitialized)
						{
							overallBounds.Encapsulate(currentBounds);
						}
						else
						{
							bBoundsInitialized = true;
							overallBounds = currentBounds;
						}
					}
				}

				if (bBoundsInitialized)
				{
					Collider col = gameObject.GetComponent<Collider>();
					if (col != null)
					{
						Destroy(col);
					}

					_collider = gameObject.AddComponent<BoxCollider>();
					// With hotspots of its own, the box is flattened to SpotMaximumAltitude and
					// centred at local y 0.
					if (BuildingHotspots.Count > 0)
					{
						(_collider as BoxCollider).center = new Vector3(overallBounds.center.x, 0f, overallBounds.center.z); //Prevent altitude issue when entering other cars' hotspots
						(_collider as BoxCollider).size = new Vector3(overallBounds.size.x, SpotMaximumAltitude, overallBounds.size.z);
					}
					else
					{
						(_collider as BoxCollider).center = overallBounds.center;
						(_collider as BoxCollider).size = overallBounds.size;
					}
					RefreshBounds(ProfileOrientation);
				}
			}
			else
			{
				Debug.LogWarning("There is no renderer attached to this object, using default collider instead.");
			}
		}
		/// <summary>
		/// Transforms all eight corners of a world box into local space and wraps them; corner
		/// index c picks min or max per axis by its bits, so c = 5 (binary 101) is (max.x, min.y,
		/// max.z).
		/// </summary>
		private Bounds WorldToLocalBounds(Bounds worldBounds)
		{
			Vector3 min = worldBounds.min;
			Vector3 max = worldBounds.max;
			Bounds localBounds = new Bounds(transform.InverseTransformPoint(min), Vector3.zero);
			for (int c = 1; c < 8; ++c)
			{
				localBounds.Encapsulate(transform.InverseTransformPoint(new Vector3((c & 1) == 0 ? min.x : max.x, (c & 2) == 0 ? min.y : max.y, (c & 4) == 0 ? min.z : max.z)));
			}
			return localBounds;
		}
		private void RetrieveBuildingInformations()
		{
			// Parses only while the id, the name or the host is missing; a value without a slash
			// makes results[1] throw.
			if (_buildingID == Core.UniqueId.Invalid || _hotspotName == "" || _buildingHookedOn == null)
			{
				string[] results = ProfileHotspotID.Split('/');
				_buildingID = Core.UniqueId.Parse(results[0]);
				_hotspotName = results[1];

				// An unknown id leaves the host null, so ConstructFromProfileOnHotspot then fails.
				IBuilding building = IBuilding.Shop.FindBuildingByUID(_buildingID);
				if (building != null)
				{
					_buildingHookedOn = building;
				}
				else
					Debug.LogWarning("[BuildingFurniture] Trying to retrieve informations about an unknown building.");
			}
		}
		/// <summary>
		/// Raised by ShopStarted; parks and hides a hooked piece whose host is under construction,
		/// as ConstructFromProfileOnHotspot does.
		/// </summary>
		private void OnHookedBuildingUpgraded()
		{
			if (ProfileHookedOnHotspot)
			{
				if (_buildingHookedOn != null && _buildingHookedOn.ProfilePhase.IsUnderConstruction()) //Prevent physic calculation if the linked building hasn't been construct yet
				{
					AddMergePreventer(_buildingHookedOn);
					transform.SetParent(IBuilding.Shop.Grid.Transform);
					gameObject.SetActive(false);
				}
			}
		}
		private void OnHookedBuildingUpdated(IBuilding building, BuildingEventType eventType)
		{
			if (ProfileHookedOnHotspot)
			{
				if ((building == _buildingHookedOn) && (eventType == BuildingEventType.Deleted))
				{
					Disassemble();
					IBuilding.Shop.BuildingUpdated -= OnHookedBuildingUpdated;
				}
			}
		}
		private void OnBuildingUpdated(IBuilding building, BuildingEventType eventType)
		{
			if (eventType == BuildingEventType.ConstructionComplete || eventType == BuildingEventType.GraphicsRefreshed)
			{
				// Unsubscribes first, so the collider and offset are computed only at the first
				// such event.
				this.BuildingUpdated -= OnBuildingUpdated;
				GenerateCollider();

				//Compute local pivot to graphic offset
				Quaternion prevRot = transform.localRotation;
				// The offset is measured with the Normal orientation so it stays in unrotated
				// local space; the previous rotation is restored at the end.
				transform.localRotation = IBuilding.Orientations[(int)BuildingOrientation.Normal];
				Bounds graphicBounds = new Bounds();
				Vector3 boxCenterInWorld = transform.TransformPoint((_collider as BoxCollider).center);
				graphicBounds.center = new Vector3(boxCenterInWorld.x, 0f, boxCenterInWorld.z);
				graphicBounds.size = _collider.bounds.size;
				Vector3 localGraphicCenter = transform.GetLocalPoint(graphicBounds.center);
				// The vertical part is dropped, keeping only the horizontal shift between pivot
				// and graphic centre.
				localGraphicCenter.y = 0f;
				LocalPivotToGraphicCenterOffset = localGraphicCenter;
				transform.localRotation = prevRot;
			}
		}
		#endregion private methods
		/// <summary>
		/// Recreative job finished, do what ever needed
		/// </summary>
		/// <param name="success">is true when the game ended in success</param>
		private void OnRecreativeJobFinished(bool success)
        {
			// The usage count rises only on success, but the selection ends either way.
			if (success)
			{
				ProfileUsageCount++;
			}
			
			EndSelection();
		}

		#region grip/drop methods
		public override bool OnEngineerDropped(PerformanceEngineer dropCandidate)
		{
			bool result = base.OnEngineerDropped(dropCandidate);
			if (!result)
			{
				string strContractId = dropCandidate.Contract.ToString();
			}
			return result;
		}
		#endregion grip/drop methods
		#endregion private
	}
}
