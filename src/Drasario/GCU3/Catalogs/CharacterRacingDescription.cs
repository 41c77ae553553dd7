/*
 * Racing data for a character, namely its list of CharacterVehicleDescription entries, each with
 * its own unique id. TryGetCharacterVehicle scans that list in order and returns the first vehicle
 * whose id equals the one given.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CharacterRacingDescription
	{
		[DtdSerializeField]
		private List<CharacterVehicleDescription> _vehicles = new List<CharacterVehicleDescription>();

		public List<CharacterVehicleDescription> Vehicles => _vehicles;

		/// <summary>Tries to find character vehicle with unique id given, returns false if not found</summary>
		public bool TryGetCharacterVehicle(UniqueId characterVehicleUniqueId, out CharacterVehicleDescription characterVehicleDescription)
		{
			// The out value stays null whenever false is returned.
			characterVehicleDescription = null;
			foreach (CharacterVehicleDescription currentVehicle in _vehicles)
			{
				// If two entries share an id, the earlier one in the list wins.
				if (currentVehicle.UniqueId.Equals(characterVehicleUniqueId))
				{
					characterVehicleDescription = currentVehicle;
					return true;
				}
			}

			return false;
		}
	}
}
