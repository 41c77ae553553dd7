/*
 * Pairs a character id with a vehicle id linked to CharacterVehicleDescription. Both ids default
 * to UniqueId.Invalid and carry both the Dtd and the Unity serialization attributes.
 */
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	[System.Serializable]
	public sealed class CharacterWithVehicle
	{
		/// <summary>
		/// Unlike the vehicle id, the character id is hidden from the Unity inspector.
		/// </summary>
		[DtdSerializeField, SerializeField, UnityEngine.HideInInspector]
		private UniqueId _characterUniqueId = UniqueId.Invalid;
		[DtdSerializeField, SerializeField]
		[UniqueIdLinker(typeof(CharacterVehicleDescription))]
		private UniqueId _characterVehicleUniqueId = UniqueId.Invalid;

		public UniqueId CharacterUniqueId => _characterUniqueId;

		public UniqueId CharacterVehicleUniqueId => _characterVehicleUniqueId;

		/// <summary>
		/// Used by the catalog editor to diplay info.
		/// </summary>
		public override string ToString()
		{
			return _characterUniqueId.ToString() + "-" + _characterVehicleUniqueId.ToString();
		}
	}
}
