/*
 * Stores the saved state of one placed building: its grid cell, orientation, phase, rank, usage
 * count, pending reward context and set of unlocked ranks, tied to the catalog blueprint it was
 * built from. Each setter marks the profile dirty only when the value really changes, so assigning
 * the same value leaves it clean. Unlocking a rank raises the RanksUnlocked event. Two profiles
 * are equal when their UIDs match.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;

namespace GTSProfile
{
	public class GTSBuildingProfile : IProfile, IEquatable<GTSBuildingProfile>
	{
		private static readonly char UnlockedRanksSeparator = '#';
		private UniqueId _uid = UniqueId.Invalid;
		private int _mainCellX;
		private int _mainCellZ;
		private BuildingOrientation _orientation;
		private BuildingPhase _phase;
		private BuildingBlueprint _blueprint;
		/// <summary>
		/// Starts at -1 until a rank is assigned.
		/// </summary>
		private int _rank = -1;
		private int _usageCount;
		private string _pendingRecreativeRewardsContext = string.Empty;
		/// <summary>
		/// Created on the first unlock; while it is null, HasUnlockedRank returns false for every
		/// rank.
		/// </summary>
		private HashSet<UniqueId> _unlockedRanksUID;
		private Action _ranksUnlockedEvent;

		public UniqueId UID
		{
			get => _uid;
			set
			{
				if(_uid != value)
				{
					_uid = value;
					_SetDirty();
				}
			}
		}

		public int MainCellX
		{
			get => _mainCellX;
			set
			{
				if(_mainCellX != value)
				{
					_mainCellX = value;
					_SetDirty();
				}
			}
		}

		public int MainCellZ
		{
			get => _mainCellZ;
			set
			{
				if(_mainCellZ != value)
				{
					_mainCellZ = value;
					_SetDirty();
				}
			}
		}

		public BuildingOrientation Orientation
		{
			get => _orientation;
			set
			{
				if(_orientation != value)
				{
					_orientation = value;
					_SetDirty();
				}
			}
		}

		public BuildingPhase Phase
		{
			get => _phase;
			set
			{
				if(_phase != value)
				{
					_phase = value;
					_SetDirty();
				}
			}
		}

		public BuildingBlueprint Blueprint => _blueprint;

		public UniqueId BlueprintUID
		{
			get
			{
				if (Blueprint == null)
					return UniqueId.Invalid;

				return Blueprint.UniqueId;
			}
		}

		public BuildingCategory BlueprintCategory
		{
			get
			{
				// Without a blueprint the category falls back to CarPark instead of throwing.
				if (Blueprint == null)
					return BuildingCategory.CarPark;
				
				return Blueprint.Category;
			}
		}

		public int Rank
		{
            get => _rank;
			set
			{
				if(_rank != value)
				{
					_rank = value;
					_SetDirty();
				}
			}
		}

		public string PendingRecreativeRewardsContext
        {
			get => _pendingRecreativeRewardsContext;
			set
			{
				if (_pendingRecreativeRewardsContext != value)
				{
					_pendingRecreativeRewardsContext = value;
					_SetDirty();
				}
			}
		}

		public int UsageCount
        {
			get => _usageCount;
			set
            {
				if(_usageCount != value)
                {
					_usageCount = value;
					_SetDirty();
                }
            }
        }

		public GTSBuildingProfile(BuildingBlueprint buildingBlueprint)
		{
			_blueprint = buildingBlueprint;
		}
		
        public bool HasUnlockedRank(UniqueId rankUID)
        {
			if (_unlockedRanksUID == null)
				return false;

			return _unlockedRanksUID.Contains(rankUID);
        }

		/// <summary>
		/// Raises the event and marks dirty on every call, even when the rank was already in the
		/// set.
		/// </summary>
		public void SetRankUnlocked(UniqueId rankUID)
        {
			if (_unlockedRanksUID == null)
				_unlockedRanksUID = new HashSet<UniqueId>();

			_unlockedRanksUID.Add(rankUID);
			if(_ranksUnlockedEvent != null)
            {
				_ranksUnlockedEvent();
			}
			_SetDirty();
		}

		/// <summary>
		/// Removing before adding means a handler subscribed twice is still invoked once per
		/// unlock, and a single removal fully unsubscribes it.
		/// </summary>
		public event Action RanksUnlocked
        {
			add
            {
				_ranksUnlockedEvent -= value; //To avoid being set twice.
				_ranksUnlockedEvent += value;
            }
			remove
            {
				_ranksUnlockedEvent -= value;
			}

		}


		/// <summary>
		/// Only the UID is compared, so profiles with different cells or ranks but the same UID are
		/// equal.
		/// </summary>
		public bool Equals(GTSBuildingProfile other)
		{
			return other != null && other.UID == UID;
		}
	}
}
