/*
 * Holds the saved state of a player's performance shop: building and engineer profile lists,
 * next-id counters, a theme id, an optional grid profile and a set of progression bits. Changes
 * are tracked at three levels: this object's own flag, each DirtyList's flag and each element's
 * flag. IsDirty ORs all of them together. _CleanDirty walks the same tree to reset every level,
 * and Clear empties the data before cleaning, so a cleared profile reads as unchanged. Progression
 * bits changed through SetFlags also raise ProgressionFlagsChanged.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.GCU3.Game.PerformanceShop;

namespace GTSProfile
{
	public class GTSPerformanceShopProfile : ISavable
	{
		// Fields
		private bool _isDirty;

		private DirtyList<GTSBuildingProfile> _buildingProfiles = new DirtyList<GTSBuildingProfile>();

		/// <summary>
		/// Invalid until a caller assigns an id; Clear puts it back to Invalid.
		/// </summary>
		private UniqueId _nextBuildingUID = UniqueId.Invalid;

		private DirtyList<GTSResidentEngineerProfile> _residentEngineerProfiles = new DirtyList<GTSResidentEngineerProfile>();

		private DirtyList<GTSSocialEngineerProfile> _socialEngineerProfiles = new DirtyList<GTSSocialEngineerProfile>();

		/// <summary>
		/// Same element type as _residentEngineerProfiles, and dirty-checked and cleaned the same
		/// way.
		/// </summary>
		private DirtyList<GTSResidentEngineerProfile> _formerEngineerProfiles = new DirtyList<GTSResidentEngineerProfile>();

		private UniqueId _nextEngineerUID = UniqueId.Invalid;

		private UniqueId _themeUID = Drasario.Core.UniqueId.Invalid;

		/// <summary>
		/// May be null; IsDirty and _CleanDirty skip it then, and Clear leaves it as it is.
		/// </summary>
		private GTSGridProfile _gridProfile;

		/// <summary>
		/// Progression bits read by HasFlags and written by SetFlags; emptied by Clear.
		/// </summary>
		Drasario.Common.BitArray _performanceShopProfileFlags = new Drasario.Common.BitArray();

		// Events
		System.Action _progressionFlagsChangedEvent = null;
		public event System.Action ProgressionFlagsChanged
		{
			add
			{
				// Removing before adding stops a handler from being stored twice, so subscribing
				// the same handler again still gives one call per change.
				_progressionFlagsChangedEvent -= value;
				_progressionFlagsChangedEvent += value;
			}
			remove { _progressionFlagsChangedEvent -= value; }
		}

		// Properties
		public GTSGridProfile GridProfile { get { return _gridProfile; } set { _gridProfile = value; } }

		public DirtyList<GTSBuildingProfile> BuildingProfiles
		{
			get { return _buildingProfiles; }
		}

		public UniqueId NextBuildingUID
		{
			get { return _nextBuildingUID; }
			// Writes and marks dirty only when the value differs, so reassigning the current id
			// leaves the dirty state unchanged.
			set
			{
				if (_nextBuildingUID != value)
				{
					_nextBuildingUID = value;
					_SetDirty();
				}
			}
		}

		public DirtyList<GTSResidentEngineerProfile> ResidentEngineerProfiles
		{
			get { return _residentEngineerProfiles; }
		}

		public DirtyList<GTSSocialEngineerProfile> SocialEngineerProfiles
		{
			get { return _socialEngineerProfiles; }
		}

		public DirtyList<GTSResidentEngineerProfile> FormerEngineerProfiles
		{
			get { return _formerEngineerProfiles; }
		}

		public UniqueId NextEngineerUID
		{
			get { return _nextEngineerUID; }
			set
			{
				if (_nextEngineerUID != value)
				{
					_nextEngineerUID = value;
					_SetDirty();
				}
			}
		}

		public UniqueId ThemeUID
		{
			get { return _themeUID; }
			set
			{
				if (_themeUID != value)
				{
					_themeUID = value;
					_SetDirty();
				}
			}
		}

		// Methods
		public void Clear()
		{
			// Fields are written directly rather than through the setters, so no dirty mark is
			// raised here; the final _CleanDirty also resets any list or element flags the Clear
			// calls leave behind.
			_nextBuildingUID = UniqueId.Invalid;
			_nextEngineerUID = UniqueId.Invalid;
			_themeUID = UniqueId.Invalid;
			
			BuildingProfiles.Clear();
			ResidentEngineerProfiles.Clear();
			SocialEngineerProfiles.Clear();
			FormerEngineerProfiles.Clear();

			// Emptying the bits here does not raise ProgressionFlagsChanged.
			_performanceShopProfileFlags.Clear();

			_CleanDirty();
		}

		public void _SetDirty() { _isDirty = true; }

		public void _CleanDirty()
		{ 
			// Resets every level that IsDirty reads: the own flag, the grid profile, each list's
			// flag and each element's flag.
			_isDirty = false;

			if (_gridProfile != null)
				_gridProfile._CleanDirty();

			_buildingProfiles.CleanDirty();
			for (int i = 0; i < _buildingProfiles.Count; ++i)
			{
				_buildingProfiles[i]._CleanDirty();
			}

			_residentEngineerProfiles.CleanDirty();
			for (int i = 0; i < _residentEngineerProfiles.Count; i++)
			{
				_residentEngineerProfiles[i]._CleanDirty();
			}

			_socialEngineerProfiles.CleanDirty();
			for (int i = 0; i < _socialEngineerProfiles.Count; ++i)
			{
				_socialEngineerProfiles[i]._CleanDirty();
			}

			_formerEngineerProfiles.CleanDirty();
			for (int i = 0; i < _formerEngineerProfiles.Count; ++i)
			{
				_formerEngineerProfiles[i]._CleanDirty();
			}
		}

		public bool IsDirty()
		{			
			// The non-short-circuit | evaluates every term, and the result is true if any one term
			// is true. A null grid profile counts as clean.
			return _isDirty
				| (_gridProfile != null && _gridProfile.IsDirty())
				| IsBuildingProfilesDirty()
				| IsResidentEngineerProfilesDirty()
				| IsSocialEngineerProfilesDirty()
				| IsFormerResidentEngineerProfilesDirty();
		}

		public bool IsBuildingProfilesDirty()
		{
			// Starts from the list's own flag and ORs in each element's flag; an empty list
			// reports only the list flag.
			bool res = _buildingProfiles.IsDirty();
			for (int i = 0; i < _buildingProfiles.Count; ++i)
			{
				res |= _buildingProfiles[i].IsDirty();
			}
			return res;
		}

		public bool IsResidentEngineerProfilesDirty()
		{
			bool res = _residentEngineerProfiles.IsDirty();
			for (int i = 0; i < _residentEngineerProfiles.Count; ++i)
			{
				res |= _residentEngineerProfiles[i].IsDirty();
			}
			return res;
		}

		public bool IsSocialEngineerProfilesDirty()
		{
			bool res = _socialEngineerProfiles.IsDirty();
			for (int i = 0; i < _socialEngineerProfiles.Count; ++i)
			{
				res |= _socialEngineerProfiles[i].IsDirty();
			}
			return res;
		}

		public bool IsFormerResidentEngineerProfilesDirty()
		{
			bool res = _formerEngineerProfiles.IsDirty();
			for (int i = 0; i < _formerEngineerProfiles.Count; ++i)
			{
				res |= _formerEngineerProfiles[i].IsDirty();
			}
			return res;
		}

		public bool HasFlags(Drasario.GCU3.Game.PerformanceShop.ProgressionFlags flags)
		{
			// Treats flags as a mask, true only when every bit set in it is also set in Data.
			// Example: Data 0b0110 with flags 0b0010 gives 0b0010, a match; flags 0b0011 gives
			// 0b0010, no match. A zero mask always matches.
			return (_performanceShopProfileFlags.Data & ((int)flags)) == (int)flags;
		}

		public void SetFlags(Drasario.GCU3.Game.PerformanceShop.ProgressionFlags flag, bool value)
		{
			// A write that equals the current bit does nothing: no dirty mark and no event.
			if (_performanceShopProfileFlags.GetBit((int)flag) != value)
			{
				_performanceShopProfileFlags.SetBit((int)flag, value);
				_SetDirty();

				// Raised after the dirty mark, so handlers that read IsDirty see the change
				// already recorded.
				if (_progressionFlagsChangedEvent != null)
				{
					_progressionFlagsChangedEvent();
				}
			}
		}
	}
}
