/*
 * Extends the engineer profile with a description UID, which only this class can set, and a hiring
 * center UID, both defaulting to UniqueId.Invalid.
 */
using Drasario.Core;

namespace GTSProfile
{
	public class GTSResidentEngineerProfile : GTSEngineerProfile
	{
		private UniqueId _descUniqueID = UniqueId.Invalid;
		private UniqueId _hiringCenterUid = UniqueId.Invalid;
		
		public UniqueId DescUniqueID
		{
			get => _descUniqueID;
			private set
			{
				if(_descUniqueID != value)
				{
					_descUniqueID = value;
					_SetDirty();
				}
			}
		}

		public UniqueId HiringCenterUID
		{
			get => _hiringCenterUid;
			set
			{
				if(_hiringCenterUid != value)
				{
					_hiringCenterUid = value;
					_SetDirty();
				}
			}
		}

		public GTSResidentEngineerProfile() {}

		/// <summary>
		/// Assigns both IDs to the fields directly; the base copy constructor has already marked
		/// the profile dirty.
		/// </summary>
		public GTSResidentEngineerProfile(GTSResidentEngineerProfile otherProfile) : base(otherProfile)
		{
			_descUniqueID = otherProfile._descUniqueID;
			_hiringCenterUid = otherProfile._hiringCenterUid;
		}
	}
}
