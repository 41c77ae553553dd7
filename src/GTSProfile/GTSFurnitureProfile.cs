/*
 * Extends the building profile with whether the furniture is hooked on a hotspot and that
 * hotspot's ID, each marking the profile dirty only when its value changes.
 */
using Drasario.GCU3.Catalogs;

namespace GTSProfile
{
    public class GTSFurnitureProfile : GTSBuildingProfile
    {
        private bool _hookedOnHotspot;
		private string _hotspotID = string.Empty;

		public bool HookedOnHotspot
        {
			get => _hookedOnHotspot;
			set
			{
				if(_hookedOnHotspot != value)
				{
					_hookedOnHotspot = value;
					_SetDirty();
				}
			}
        }

		public string HotspotID
        {
			get => _hotspotID;
			set
            {
				if(_hotspotID != value)
                {
					_hotspotID = value;
					_SetDirty();
                }
            }
        }

		public GTSFurnitureProfile(BuildingBlueprint buildingBlueprint) : base(buildingBlueprint) { }
	}
}
