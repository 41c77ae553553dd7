/*
 * Player profile that owns one performance shop profile, created along with the object and exposed
 * read-only.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Store;

namespace GTSProfile
{
	public sealed class GTSPlayerProfile : IPlayerProfile, IGTSJobsOwnerProfile, IPerformanceShopOwnerProfile
	{
		private GTSPerformanceShopProfile _performanceShopProfile = new GTSPerformanceShopProfile();

		public GTSPerformanceShopProfile PerformanceShopProfile => _performanceShopProfile;

		public bool IsDefaultPerformanceShopProfile { get; set; }

		/// <summary>
		/// Resets the dirty state of the whole performance shop tree, including its lists and
		/// elements.
		/// </summary>
		public void CleanDirtyPerformanceShop()
		{
			_performanceShopProfile._CleanDirty();
		}
	}
}
