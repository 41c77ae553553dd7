/*
 * Records which paint palette is applied to one paint zone of a vehicle, and both ids start as
 * UniqueId.Invalid. It can be copied, reset, compared by both ids and written or read through
 * ISerializer. VehicleSaveData keeps a list of these entries, looked up by zone.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Racing;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using System;
using Drasario.Racing.Vehicle.Profile;

namespace Drasario.Racing.Vehicle.Save
{
	[Serializable]
	public sealed class VehiclePaintSaveData : ISaveData, ISerializable
	{
		public UniqueId ZoneUniqueID => _zoneUniqueId;
		public UniqueId AppliedPaintUniqueID
		{
			get => _appliedPaintUniqueId;
			set
			{
				if (_appliedPaintUniqueId != value)
				{
					_appliedPaintUniqueId = value;
				}
			}
		}

		[UniqueIdLinker(typeof(VehiclePaintZone))]
		private UniqueId _zoneUniqueId = UniqueId.Invalid;

		[UniqueIdLinker(typeof(VehiclePaintPalette))]
		private UniqueId _appliedPaintUniqueId = UniqueId.Invalid;

		public VehiclePaintSaveData() { }

		/// <summary>
		/// The paint stays Invalid here, and VehicleSaveData sets it right after, both when it adds
		/// a zone and when it reads the light format.
		/// </summary>
		public VehiclePaintSaveData(UniqueId zoneUniqueID) => _zoneUniqueId = zoneUniqueID;

		public VehiclePaintSaveData(UniqueId zoneUniqueId, UniqueId paintPaletteUniqueId)
		{
			_zoneUniqueId = zoneUniqueId;
			_appliedPaintUniqueId = paintPaletteUniqueId;
		}

		public VehiclePaintSaveData(VehiclePaintSaveData other)
		{
			_zoneUniqueId = other._zoneUniqueId;
			_appliedPaintUniqueId = other._appliedPaintUniqueId;
		}

		public void Reset()
		{
			_zoneUniqueId = UniqueId.Invalid;
			_appliedPaintUniqueId = UniqueId.Invalid;
		}

		public override string ToString() => $"[Paint Save Data] Zone {_zoneUniqueId} / Paint {_appliedPaintUniqueId}";

		/// <summary>
		/// Any object that is not a VehiclePaintSaveData becomes null in the as-cast and gives
		/// false.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			VehiclePaintSaveData other = obj as VehiclePaintSaveData;
			return other != null && _zoneUniqueId.Equals(other._zoneUniqueId) && _appliedPaintUniqueId.Equals(other._appliedPaintUniqueId);
		}

		/// <summary>
		/// Hashing only the paint id is consistent with Equals, because equal objects share that
		/// id. Entries for different zones with the same paint hash alike.
		/// </summary>
		public override int GetHashCode() => _appliedPaintUniqueId.GetHashCode();

		public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			serializer.SerializeObject(ref _zoneUniqueId, "zoneUID");
			serializer.SerializeObject(ref _appliedPaintUniqueId, "paintUID");
		}
	}
}
