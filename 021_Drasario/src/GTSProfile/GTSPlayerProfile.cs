using UnityEngine;
using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Store;

namespace GTSProfile
{
	/// <summary>
	/// Root profile for the player. It implements the jobs and performance shop owner interfaces.
	/// </summary>
	public sealed class GTSPlayerProfile : IPlayerProfile, IGTSJobsOwnerProfile, IPerformanceShopOwnerProfile
	{
	}
}
