/*
 * Extends the engineer profile with a friend ID, a last-use time, a worked duration and a target
 * building UID, each marking the profile dirty only when its value changes.
 */
using System;
using Drasario.Core.Network;

namespace GTSProfile
{
	public class GTSSocialEngineerProfile : GTSEngineerProfile
	{
		private string _friendId = "";
		/// <summary>
		/// Taken from DrasarioTime.UtcNow when the object is created, so a new profile's LastUse is
		/// its creation time.
		/// </summary>
		private DateTime _lastUse = DrasarioTime.UtcNow;
		private int _durationWorked;
		private int _targetBuildingUID;

		public string FriendId
		{
			get => _friendId;
			set
			{
				if(_friendId != value)
				{
					_friendId = value;
					_SetDirty();
				}
			}
		}
		
		public DateTime LastUse
		{
			get => _lastUse;
			set
			{
				if(_lastUse != value)
				{
					_lastUse = value;
					_SetDirty();
				}
			}
		}
		
		public int DurationWorked
		{
			get => _durationWorked;
			set
			{
				if(_durationWorked != value)
				{
					_durationWorked = value;
					_SetDirty();
				}
			}
		}
		
		public int TargetBuildingUID
		{
			get => _targetBuildingUID;
			set
			{
				if(_targetBuildingUID != value)
				{
					_targetBuildingUID = value;
					_SetDirty();
				}
			}
		}

		public GTSSocialEngineerProfile()
		{
		}

		/// <summary>
		/// Copies friend ID, last use and target building on top of the base fields; DurationWorked
		/// is not among them, so the copy starts at zero.
		/// </summary>
		public GTSSocialEngineerProfile(GTSSocialEngineerProfile otherProfile) : base(otherProfile)
		{
			_friendId = otherProfile._friendId;
			_lastUse = otherProfile._lastUse;
			_targetBuildingUID = otherProfile._targetBuildingUID;
			_SetDirty();
		}
	}
}
