/*
 * Stores one engineer's saved appearance and ratings: gender, head index, nickname UID and three
 * skill ratings, each setter marking the profile dirty only on a real change. A copy constructor
 * clones another profile's appearance and ratings. A private helper pulls head and nickname back
 * into range for the gender's outfit data.
 */
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace GTSProfile
{
	public class GTSEngineerProfile : IProfile
	{
		private int _uid = int.MaxValue;
		private EngineerGender _gender;
		private int _head;
		private int _mechanicRating;
		private int _buildingRating;
		private int _scientificRating;
		/// <summary>
		/// Starting at int.MaxValue puts it above any count minus one, so HandleOutfitChange would
		/// replace it with a random valid index.
		/// </summary>
		private int _nicknameUID = int.MaxValue;

		public int UID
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

		public EngineerGender Gender
		{
			get => _gender;
			set
			{
				if(_gender != value)
				{
					_gender = value;
					_SetDirty();
				}
			}
		}

		public int Head
		{
			get => _head;
			set
			{
				if(_head != value)
				{
					_head = value;
					_SetDirty();
				}
			}
		}
		
		public int NicknameUID
		{
			get => _nicknameUID;
			set
			{
				if(_nicknameUID != value)
				{
					_nicknameUID = value;
					_SetDirty();
				}
			}
		}

		public int MechanicRating
		{
			get => _mechanicRating;
			set
			{
				if(_mechanicRating != value)
				{
					_mechanicRating = value;
					_SetDirty();
				}
			}
		}

		public int BuildingRating
		{
			get => _buildingRating;
			set
			{
				if(_buildingRating != value)
				{
					_buildingRating = value;
					_SetDirty();
				}
			}
		}

		public int ScientificRating
		{
			get => _scientificRating;
			set
			{
				if(_scientificRating != value)
				{
					_scientificRating = value;
					_SetDirty();
				}
			}
		}

		public GTSEngineerProfile() {}

		/// <summary>
		/// Copies every field except the UID, which keeps its int.MaxValue default, then marks the
		/// copy dirty.
		/// </summary>
		public GTSEngineerProfile(GTSEngineerProfile otherProfile)
		{
			_gender = otherProfile._gender;
			_head = otherProfile._head;
			_nicknameUID = otherProfile._nicknameUID;
			_mechanicRating = otherProfile._mechanicRating;
			_buildingRating = otherProfile._buildingRating;
			_scientificRating = otherProfile._scientificRating;
			_SetDirty();
		}

		private void HandleOutfitChange()
		{
			EngineerOutfits outfits = EngineersHelper.RetrieveOutfits(_gender);

			if (outfits != null)
			{
				// Random.Range with int arguments excludes the upper bound, so with 4 heads a head
				// of 5 (above 3) becomes a value from 0 to 3.
				if (_head > outfits.Heads.Count - 1)
				{
					_head = UnityEngine.Random.Range(0, outfits.Heads.Count);
				}

				// The nickname uses the same rule against the gender's nickname count; both fields
				// are written directly, so these corrections do not mark the profile dirty, and
				// nothing changes when no outfits are found.
				int maximNicknameUID = EngineersHelper.NicknamesCount(_gender);
				if (_nicknameUID > maximNicknameUID - 1)
				{
					_nicknameUID = UnityEngine.Random.Range(0, maximNicknameUID);
				}
			}
		}
	}

}
