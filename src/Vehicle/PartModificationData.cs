/*
 * Tracks a change to one vehicle part slot: the installed part, the previewed and chosen parts,
 * and the list of parts that may replace it. The constructor fills that list from the vehicle
 * model, either as sub-parts of the parent part or as parts of the type run through the
 * installation filters, then works out the next buyable level. ComputePartState rates each
 * candidate as current, locked or default against that level. IsModified compares installed with
 * chosen.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game.Actor;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using GTSProfile;
using UnityEngine;

namespace Vehicle
{
	public class PartModificationData : IDeletable
	{
		private VehiclePartTypeDescription     _partType;
		private VehiclePartTypeSubPartSlot     _subPartSlot;
		
		private VehiclePart _currentPart;
		private VehiclePart                    _previewedPart;
		private VehiclePart _chosenPart;
		
		private List<VehiclePart> _previousParts;
		private int                            _partshopRank;
		
		private int                 _nextBuyableLevel = Int32.MaxValue;

		private List<VehiclePart>   _installablePartDescriptions = new List<VehiclePart>();
		
		private GTSVehicleProfile _modifiedActorProfile;
		
		public VehiclePartTypeDescription PartType
		{
			get { return _partType; }
			private set { _partType = value; }
		}

		public VehiclePartTypeSubPartSlot SubPartSlot
		{
			get { return _subPartSlot; }
			private set { _subPartSlot = value; }
		}
		
		public VehiclePart CurrentPart
		{
			get { return _currentPart; }
			set { _currentPart = value; }
		}

		public VehiclePart PreviewedPart
		{
			get { return _previewedPart; }
			set { _previewedPart = value; }
		}

		public VehiclePart ChosenPart
		{
			get { return _chosenPart; }
			set { _chosenPart = value; }
		}

		public List<VehiclePart> PreviousParts
		{
			get { return _previousParts; }
			set { _previousParts = value; }
		}

		public List<VehiclePart> InstallablePartDescriptions => _installablePartDescriptions;

		public GTSVehicleProfile ModifiedActorProfile => _modifiedActorProfile;

		/// <summary>
		/// currentPart and its PartCollection must be non-null; PartType and the installable list
		/// are set before ComputeNextBuyableLevel runs because it reads both.
		/// </summary>
		public PartModificationData(VehicleActor modifiedActor, VehiclePart currentPart, List<PartsInstallationFilter> filters)
		{
			CurrentPart   	= currentPart;
			ChosenPart = currentPart;
			PreviewedPart = currentPart;
			PartType      = CurrentPart.PartCollection.PartTypeDescription;
			SubPartSlot = CurrentPart.PartCollection.PartTypeSubPartSlot;
			// Sub-part slots take the list straight from the model with no filters; ordinary slots
			// are filtered after retrieval.
			if (SubPartSlot != null)
			{
				modifiedActor.VehicleModel.RetrieveInstallableSubParts(CurrentPart.PartCollection.ParentPart, SubPartSlot.UniqueId, ref _installablePartDescriptions);
			}
			else
			{
				modifiedActor.VehicleModel.RetrieveInstallableParts(PartType.UniqueId, ref _installablePartDescriptions);
				
				PartsInstallationFilter.FilterParts(ref _installablePartDescriptions, filters);
			}

			// The rank is read only when the actor has a BuildingCarDockActorModule; otherwise it
			// stays 0.
			if (modifiedActor.TryGetFirstModule(out BuildingCarDockActorModule buildingModule))
			{
				_partshopRank = buildingModule.CurrentDock.BuildingSaveData.Rank;
			}
			_nextBuyableLevel = ComputeNextBuyableLevel(modifiedActor);
		}
		
		/// <summary>
		/// Empties the installable list in place, so a caller still holding
		/// InstallablePartDescriptions sees it empty.
		/// </summary>
		public void Delete()
		{
			CurrentPart = null;
			ChosenPart = null;
			ChosenPart = null;
			_previousParts?.Clear();
			_previousParts = null;
			PartType = null;
			SubPartSlot = null;
            _modifiedActorProfile = null;
			_installablePartDescriptions.Clear();
		}
		
		public bool IsModified()
		{
			return CurrentPart != ChosenPart;
		}

		/// <summary>
		/// The match on the installed part's UniqueId is checked first, so the installed part is
		/// never reported locked. Example with next level 3 and linear progression: a level 4 part
		/// is Locked_Part, and a level 3 part is Default.
		/// </summary>
		public PartInstallState ComputePartState(VehiclePart description)
		{
			if (description.UniqueId == CurrentPart.UniqueId)
				return PartInstallState.Current;
			
			// Only linear progression locks parts above the next buyable level; linear cumulative
			// progression never locks here.
			if (PartType.PartsProgression == PartTypePartsProgression.Linear && description.Level > _nextBuyableLevel)
				return PartInstallState.Locked_Part;
			
			return PartInstallState.Default;
		}

		/// <summary>
		/// For linear and linear cumulative progressions, when the best bought part sits at index k
		/// of the installable list and is not last, the result is the level at k+1: with levels 1,
		/// 2, 3 and the best at index 0 it is 2. A missing or last part, or any other progression,
		/// gives Int32.MaxValue, which locks nothing.
		/// </summary>
		private int ComputeNextBuyableLevel(VehicleActor modifiedActor)
		{
			if (PartType.PartsProgression == PartTypePartsProgression.Linear || PartType.PartsProgression == PartTypePartsProgression.LinearCumulative)
			{
				VehiclePart bestBoughtPart = null;
				
				if (bestBoughtPart != null)
				{
					int bestBoughtPartIndex = _installablePartDescriptions.FindIndex((VehiclePart part) => part.UniqueId == bestBoughtPart.UniqueId);
					if (bestBoughtPartIndex >= 0 && bestBoughtPartIndex < _installablePartDescriptions.Count - 1)
					{
						return _installablePartDescriptions[bestBoughtPartIndex + 1].Level;
					}
				}
			}
			return Int32.MaxValue;
		}
	}
}
