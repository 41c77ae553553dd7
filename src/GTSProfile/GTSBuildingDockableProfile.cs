/*
 * Extends the building profile with the UID of what it is docked to, which starts at int.MaxValue
 * and marks the profile dirty on change.
 */
using Drasario.GCU3.Catalogs;

namespace GTSProfile
{
	public class GTSBuildingDockableProfile : GTSBuildingProfile
	{
		private int _dockedUID = int.MaxValue;

		public int DockedUID
		{
			get => _dockedUID;
			set
			{
				if(_dockedUID != value)
				{
					_dockedUID = value;
					_SetDirty();
				}
			}
		}

        public GTSBuildingDockableProfile(BuildingBlueprint buildingBlueprint) : base(buildingBlueprint) { }
    }
}
