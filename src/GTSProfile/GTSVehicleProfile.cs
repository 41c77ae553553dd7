/*
 * Savable vehicle profile type with no members of its own.
 */
using Drasario.Core.Savegame;

namespace GTSProfile
{
	public sealed class GTSVehicleProfile : IProfile, ISavable
	{
	}
}
