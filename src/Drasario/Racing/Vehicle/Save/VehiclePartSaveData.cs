/*
 * Stores one vehicle part slot as a tree: the slot's type id, the id of the part fitted in it, and
 * a list of sub-part entries of the same kind. The copy constructor walks this tree recursively,
 * and Serialize writes the sub-parts as nested objects. As a result, a whole part hierarchy is
 * saved or copied from its root.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.Racing.Vehicle.Profile;
using UnityEngine;

namespace Drasario.Racing.Vehicle.Save
{
	public sealed class VehiclePartSaveData : ISaveData, ISerializable
	{
		public UniqueId TypeUniqueID
		{
			get => _typeUniqueID;
			// The setter is private, so a slot's type is set only by the constructors or by
			// Serialize.
			private set
			{
				if (_typeUniqueID != value)
				{
					_typeUniqueID = value;
				}
			}
		}

		public UniqueId CurrentPartUniqueID
		{
			get => _currentPartUniqueID;
			set
			{
				if (_currentPartUniqueID != value)
				{
					_currentPartUniqueID = value;
				}
			}
		}

		public List<VehiclePartSaveData> SubPartsData => _subPartsData;

		[UniqueIdLinker(typeof(VehiclePartTypeDescription))]
		private UniqueId _typeUniqueID = UniqueId.Invalid;

		[UniqueIdLinker(typeof(VehiclePart))]
		private UniqueId _currentPartUniqueID = UniqueId.Invalid;

		/// <summary>
		/// The list is created empty so sub-parts can be added without a null check.
		/// </summary>
		private List<VehiclePartSaveData> _subPartsData = new List<VehiclePartSaveData>();

		public VehiclePartSaveData() {}

		public VehiclePartSaveData(UniqueId typeUniqueId) => _typeUniqueID = typeUniqueId;

		public VehiclePartSaveData(UniqueId typeUniqueId, UniqueId partUniqueId)
		{
			_typeUniqueID = typeUniqueId;
			_currentPartUniqueID = partUniqueId;
		}

		/// <summary>
		/// This is a deep copy: each sub-part is copied through this same constructor, so nested
		/// levels are duplicated rather than shared with the source.
		/// </summary>
		public VehiclePartSaveData(VehiclePartSaveData otherPartSaveData)
		{
			_typeUniqueID = otherPartSaveData._typeUniqueID;
			_currentPartUniqueID = otherPartSaveData._currentPartUniqueID;

			foreach (VehiclePartSaveData subPart in otherPartSaveData.SubPartsData)
			{
				SubPartsData.Add(new VehiclePartSaveData(subPart));
			}
		}

		public void Reset()
		{
			_typeUniqueID = UniqueId.Invalid;
			_currentPartUniqueID = UniqueId.Invalid;
			_subPartsData.Clear();
		}

		public override string ToString() => $"[Car Part Type {_typeUniqueID}] Current part : {_currentPartUniqueID}";

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is VehiclePartSaveData other))
			{
				return false;
			}

			if (!_typeUniqueID.Equals(other._typeUniqueID))
			{
				return false;
			}

			if (!_currentPartUniqueID.Equals(other._currentPartUniqueID))
			{
				return false;
			}

			// Sub-parts are compared only after both ids match.
			if (!CollectionsHelper.AreEqual(_subPartsData, other._subPartsData))
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode() => base.GetHashCode();

		public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			serializer.SerializeObject(ref _typeUniqueID, "typeUID");
			serializer.SerializeObject(ref _currentPartUniqueID, "partUID");
			serializer.SerializeObjects(ref _subPartsData, "subParts");
		}
	}
}
