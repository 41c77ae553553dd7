/*
 * Savable wallet profile type with no members of its own.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Store;

namespace GTSProfile
{
	public sealed class GTSWalletProfile : IProfile, ISavable
	{
	}
}
