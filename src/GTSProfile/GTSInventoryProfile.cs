	/*
	 * Declares the inventory profile as a sealed type that is both a profile and savable, with no
	 * members of its own.
	 */
	using Drasario.Core;
	using Drasario.Core.FileSystem;
	using Drasario.GCU3.Game.PerformanceShop;
	using Drasario.Common;
	using Drasario.Core.Savegame;

namespace GTSProfile
{
	public sealed class GTSInventoryProfile : IProfile, ISavable
	{
	}
}
