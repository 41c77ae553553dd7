/*
 * Describes one saved vehicle: its own id, the vehicle model it is built from, the body decal, and
 * lists of part and paint entries. It converts to and from two formats: the full ISerializer
 * format, led by a version byte, and a compact binary form holding only ids and top-level part and
 * paint pairs. The model is looked up in the database catalog on demand and cached. Changing the
 * model id or resetting clears that cache along with the parts, paints and decal, which belong to
 * the previous model. Part lookups, the physics lookup and ToString all go through this cached
 * model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Savegame;
using Drasario.Game.Save;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Racing.Vehicle.Profile;

namespace Drasario.Racing.Vehicle.Save
{
	[Serializable]
	public class VehicleSaveData : ISaveData, ISerializable
	{
		/// <summary>
		/// This is overwritten with CURRENT_VERSION before each write, and after a read it holds
		/// the stored version.
		/// </summary>
		private byte _serializedVersion = CURRENT_VERSION;

		public UniqueId UniqueID => _uniqueID;

		public UniqueId ModelDescUniqueID => _modelDescUniqueID;

		[UniqueIdLinker(typeof(VehicleModel))]
		private UniqueId _modelDescUniqueID = UniqueId.Invalid;

		public UniqueId DecalBodyCompleteUniqueID
		{
			get => _decalBodyCompleteUniqueID;
			set => _decalBodyCompleteUniqueID = value;
		}
		/// <summary>
		/// Each access goes through FindVehicleModel, so it logs an error every time while no
		/// DatabaseManager exists.
		/// </summary>
		public VehicleModel VehicleModel => FindVehicleModel();

		public List<VehiclePartSaveData> PartsData => _partsData;

		public List<VehiclePaintSaveData> PaintsData => _paintsData;

		private List<VehiclePartSaveData> _partsData = new List<VehiclePartSaveData>();

		private List<VehiclePaintSaveData> _paintsData = new List<VehiclePaintSaveData>();

		[UniqueIdLinker(typeof(VehicleDecal))]
		private UniqueId _decalBodyCompleteUniqueID = UniqueId.Invalid;

		public VehicleSaveData() {}

		/// <summary>
		/// Parts, paints and decal keep their initial empty or Invalid values.
		/// </summary>
		public VehicleSaveData(UniqueId vehicleModelUniqueID, UniqueId vehicleUniqueId = default)
		{
			_uniqueID = vehicleUniqueId;
			_modelDescUniqueID = vehicleModelUniqueID;
		}

		/// <summary>
		/// The lists are stored as given, not copied, so later changes by the caller show through
		/// here. The model lookup runs once so the model can be cached early.
		/// </summary>
		public VehicleSaveData(UniqueId vehicleModelUniqueId, List<VehiclePartSaveData> parts, List<VehiclePaintSaveData> paints, UniqueId decalUniqueId)
		{
			_modelDescUniqueID = vehicleModelUniqueId;
			_partsData = parts;
			_paintsData = paints;
			_decalBodyCompleteUniqueID = decalUniqueId;
			FindVehicleModel();
		}

		/// <summary>
		/// This is a deep copy: parts and paints are cloned through their copy constructors. The
		/// cached model is not copied and is looked up again on first use.
		/// </summary>
		public VehicleSaveData(VehicleSaveData other)
		{
			_uniqueID = other._uniqueID;
			_modelDescUniqueID = other._modelDescUniqueID;
			_decalBodyCompleteUniqueID = other._decalBodyCompleteUniqueID;

			int partsCount = other._partsData.Count;
			_partsData = new List<VehiclePartSaveData>(partsCount);
			for (int i = 0; i < partsCount; i++)
			{
				_partsData.Add(new VehiclePartSaveData(other._partsData[i]));
			}

			int paintsCount = other._paintsData.Count;
			_paintsData = new List<VehiclePaintSaveData>(paintsCount);
			for (int i = 0; i < paintsCount; i++)
			{
				_paintsData.Add(new VehiclePaintSaveData(other._paintsData[i]));
			}
		}

		public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			// Reading starts from a cleared object so that lists from earlier data do not mix with
			// the loaded entries.
			if (serializer.IsReading())
			{
				Reset();
			}

			// The version byte comes first, under key v, ahead of all other fields.
			HandleVersion(serializer, parentDataVersion);

			serializer.SerializeObject(ref _uniqueID, "UID");
			serializer.SerializeObject(ref _modelDescUniqueID, "modelUID");
			serializer.SerializeObject(ref _decalBodyCompleteUniqueID, "decalBodyUID");
			serializer.SerializeObjects(ref _partsData, "parts");
			serializer.SerializeObjects(ref _paintsData, "paints");
		}

		/// <summary>
		/// Clears the id, the model id and its cache, the parts, the paints and the decal.
		/// </summary>
		public virtual void Reset()
		{
			_uniqueID = UniqueId.Invalid;
			ClearVehicleModel();
		}

		public void ModifyUniqueID(UniqueId uniqueId) => _uniqueID = uniqueId;

		/// <summary>
		/// Parts, paints and decal are dropped only when the model id changes. Passing the current
		/// model id keeps them.
		/// </summary>
		public void ModifyBaseUniqueIDs(UniqueId uniqueId, UniqueId modelDescUniqueID)
		{
			ModifyUniqueID(uniqueId);
			if (_modelDescUniqueID != modelDescUniqueID)
			{
				ClearVehicleModel();
				_modelDescUniqueID = modelDescUniqueID;
			}
		}

		public VehicleDescription FindVehicleDescription() => VehicleModel?.VehicleDescription;

		/// <summary>
		/// Logs an error and returns null when the vehicle model, and so its description, cannot be
		/// found. Otherwise it asks the physics catalog for the description's physics id.
		/// </summary>
		public VehiclePhysicsDescription FindVehiclePhysicsDescription()
		{
			VehicleDescription vehicleDescription = FindVehicleDescription();
			if (vehicleDescription != null)
			{
				IBuildableCatalog<VehiclePhysicsCatalog, VehiclePhysicsCatalogData, VehiclePhysicsDescription> catalog = DatabaseManager.Instance.GetCatalog<VehiclePhysicsCatalog>();
				return catalog.GetDescription(vehicleDescription.PhysicsDescriptionId);
			}

			IDrasarioLogger.LogError<RacingTags.Vehicle>(GetType().Name, "Could not find the Vehicle Description, VehiclePhysicsDescription is null");
			return null;
		}

		public override string ToString()
		{
			if (_uniqueID == UniqueId.Invalid)
			{
				return ModelToString();
			}
			return $"{ModelToString()} (id: {_uniqueID})";
		}

		private string ModelToString() => $"{(VehicleModel != null ? VehicleModel.ToString() : "<Not Found>")} ({_modelDescUniqueID})";

		/// <summary>
		/// The layout is little-endian: vehicle id and model id as int32, a one-byte part count
		/// followed by a type id and part id per part, then a one-byte paint count followed by a
		/// zone id and paint id per paint. One part and one paint give 4+4+1+8+1+8 = 26 bytes.
		/// Sub-parts and the decal are not included.
		/// </summary>
		public byte[] LightSerialize()
		{
			using (MemoryStream stream = new MemoryStream())
			using (var writer = new System.IO.BinaryWriter(stream))
			{
				writer.Write((int) _uniqueID);
				writer.Write((int) _modelDescUniqueID);

				writer.Write((byte) _partsData.Count);
				foreach (VehiclePartSaveData part in _partsData)
				{
					writer.Write((int) part.TypeUniqueID);
					writer.Write((int) part.CurrentPartUniqueID);
				}
				writer.Write((byte) _paintsData.Count);
				foreach (VehiclePaintSaveData paint in _paintsData)
				{
					writer.Write((int) paint.ZoneUniqueID);
					writer.Write((int) paint.AppliedPaintUniqueID);
				}
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Reads the fields in exactly the order LightSerialize writes them. Reset runs first so
		/// the lists start empty.
		/// </summary>
		public void FromLightSerialisation(byte[] lightSerialisation)
		{
			Reset();
			using (BinaryReader reader = new BinaryReader(new MemoryStream(lightSerialisation)))
			{
				_uniqueID = (UniqueId) reader.ReadInt32();
				_modelDescUniqueID = (UniqueId) reader.ReadInt32();
				byte partsCount = reader.ReadByte();
				for (byte i = 0; i < partsCount; i++)
				{
					VehiclePartSaveData part = new VehiclePartSaveData((UniqueId) reader.ReadInt32())
					{
						CurrentPartUniqueID = (UniqueId) reader.ReadInt32()
					};
					_partsData.Add(part);
				}
				byte paintsCount = reader.ReadByte();
				for (byte i = 0; i < paintsCount; i++)
				{
					VehiclePaintSaveData paint = new VehiclePaintSaveData((UniqueId) reader.ReadInt32())
					{
						AppliedPaintUniqueID = (UniqueId) reader.ReadInt32()
					};
					_paintsData.Add(paint);
				}
			}
		}

		public UniqueId GetVehiclePaint(VehiclePaintZone paintZone) => GetVehiclePaint(paintZone.UniqueId);

		/// <summary>
		/// Returns the paint of the first entry for the zone, or UniqueId.Invalid when the zone has
		/// no entry.
		/// </summary>
		public UniqueId GetVehiclePaint(UniqueId paintZoneId)
		{
			int count = _paintsData.Count;
			for (int i = 0; i < count; i++)
			{
				if (_paintsData[i].ZoneUniqueID == paintZoneId)
				{
					return _paintsData[i].AppliedPaintUniqueID;
				}
			}

			return UniqueId.Invalid;
		}

		/// <summary>
		/// Updates the first entry for the zone or appends a new one, so this method never adds a
		/// second entry for a zone that already has one.
		/// </summary>
		public void SetVehiclePaint(UniqueId paintZoneId, UniqueId paintUniqueId)
		{
			int count = _paintsData.Count;
			for (int i = 0; i < count; i++)
			{
				if (_paintsData[i].ZoneUniqueID == paintZoneId)
				{
					_paintsData[i].AppliedPaintUniqueID = paintUniqueId;
					return;
				}
			}

			VehiclePaintSaveData paintSaveData = new VehiclePaintSaveData(paintZoneId);
			paintSaveData.AppliedPaintUniqueID = paintUniqueId;
			_paintsData.Add(paintSaveData);
		}

		public void SetVehiclePaint(VehiclePaintZone paintZone, UniqueId paintUniqueId) => SetVehiclePaint(paintZone.UniqueId, paintUniqueId);

		/// <summary>
		/// Only BodyComplete is stored, and any other target throws ArgumentException, as
		/// GetDecalUniqueID does.
		/// </summary>
		public void SetDecalUniqueID(DecalTarget target, UniqueId uniqueID)
		{
			if (target == DecalTarget.BodyComplete)
			{
				DecalBodyCompleteUniqueID = uniqueID;
			}
			else
			{
				throw new ArgumentException();
			}
		}

		public UniqueId GetDecalUniqueID(DecalTarget target)
		{
			if (target == DecalTarget.BodyComplete)
			{
				return DecalBodyCompleteUniqueID;
			}

			throw new ArgumentException();
		}

		/// <summary>
		/// Returns null when no part entry has this type or the model cannot be found.
		/// </summary>
		public VehiclePart FindCurrentPartByType(UniqueId partTypeUID)
		{
			VehiclePartSaveData partData = FindPartSaveData(partTypeUID);
			if (partData != null && VehicleModel != null)
			{
				return VehicleModel.GetPartDescription(partData.TypeUniqueID, partData.CurrentPartUniqueID);
			}

			return null;
		}

		public override bool Equals(object obj)
		{
			// Comparing exact types means a derived instance is never equal to a base one.
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			VehicleSaveData other = obj as VehicleSaveData;

			if (!_modelDescUniqueID.Equals(other._modelDescUniqueID)
			    || !_uniqueID.Equals(other._uniqueID) ||
			    !_decalBodyCompleteUniqueID.Equals(other._decalBodyCompleteUniqueID))
			{
				return false;
			}

			if (!CollectionsHelper.AreEqual(_paintsData, other._paintsData))
			{
				return false;
			}

			if (!CollectionsHelper.AreEqual(_partsData, other._partsData))
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode() => UniqueID.GetHashCode();

		private void HandleVersion(ISerializer serializer, byte parentDataVersion)
		{
			if (serializer.IsWriting())
			{
				_serializedVersion = CURRENT_VERSION;
			}
			serializer.Serialize(ref _serializedVersion, "v");
		}

		private void ClearVehicleModel()
		{
			_modelDescUniqueID = UniqueId.Invalid;
			_vehicleModelRetrieved = false;
			_vehicleModel = null;
			_partsData.Clear();
			_paintsData.Clear();
			_decalBodyCompleteUniqueID = UniqueId.Invalid;
		}

		private bool _vehicleModelRetrieved;
		private VehicleModel _vehicleModel;
		/// <summary>
		/// The flag is set only when a model was found, so a failed lookup is retried on the next
		/// call instead of being cached as null.
		/// </summary>
		private VehicleModel FindVehicleModel()
		{
			if (!DatabaseManager.HasInstance)
			{
				IDrasarioLogger.LogError<RacingTags.Vehicle>(GetType().Name, "Could not find the Vehicle Model because the DatabaseManager was not found");
				return null;
			}

			if (!_vehicleModelRetrieved)
			{
				IVehicleCatalog catalog = DatabaseManager.Instance.GetCatalog<IVehicleCatalog>();
				_vehicleModel = catalog.FindVehicleModel(_modelDescUniqueID);
				_vehicleModelRetrieved = _vehicleModel != null;
			}
			return _vehicleModel;
		}

		private VehiclePartSaveData FindPartSaveData(UniqueId partTypeId)
		{
			int count = PartsData.Count;
			for (int i = 0; i < count; i++)
			{
				if (PartsData[i].TypeUniqueID == partTypeId)
				{
					return PartsData[i];
				}
			}
			return null;
		}

		private static readonly byte CURRENT_VERSION = 1;

		private UniqueId _uniqueID;
	}
}
