/*
 * Purchase context for a recreative activity in a building, always using a count of 1 and no
 * instant purchase. The context key joins the building and activity identifiers, so the same
 * activity in different buildings gets distinct keys.
 */
using Drasario.Core.Events;
using UnityEngine;
using Drasario.Core.Purchase;
using GTSProfile;

namespace Purchase
{
	public class GTSPurchaseContextRecreative: GTSPurchaseContext
	{
		GTSBuildingProfile _buildingProfile;
		RecreativeActivityDescription _activityDescription;
		
		public GTSPurchaseContextRecreative(GTSBuildingProfile buildingProfile, RecreativeActivityDescription activityDescription, GTSProfile.IGTSJobsOwnerProfile ownerProfile) : base(activityDescription, 1, false, ownerProfile)
		{
			_buildingProfile = buildingProfile;
			_activityDescription = activityDescription;
		}

		/// <summary>
		/// For example, a building UID "B7" and activity UniqueID "pool" give "B7_pool".
		/// </summary>
		public static string GenerateContext(GTSBuildingProfile buildingProfile, RecreativeActivityDescription activityDescription)
		{
			return buildingProfile.UID + "_" + activityDescription.UniqueID;
		}

		public override string GenerateContext()
		{
			return GenerateContext(_buildingProfile, _activityDescription);
		}
	}
}
