using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	/// <summary>
	/// This holds the data of the current vehicle paint proccesing (the one in use)
	/// - IMPORTANT : This class is agnostic of the catalog data compilation, which should happen ONLY in VehicleActor ! Do not use VehiclePaintCatalog.RetriveData<>() unless you know what you're doing !
	/// </summary>
	public class VehicleActorPaint : IDeletable
	{
		/// <summary>
		/// Written back by SetDescription, so the chosen paint's id is stored in the caller's save
		/// data object.
		/// </summary>
		private VehiclePaintSaveData _paintSaveData;
		private VehiclePaintZone _mainPaintZone;
		private VehiclePaintPalette _vehiclePaint;

		/// <summary>
		/// Describes the current paint
		/// </summary>
		public VehiclePaintPalette VehiclePaint => _vehiclePaint;
		/// <summary>
		/// Describes the current paint main zone.
		/// </summary>
		public VehiclePaintZone MainPaintZone => _mainPaintZone;

		public VehicleActorPaint(VehicleModel vehicleModel, VehiclePaintSaveData paintSaveData)
		{
			_paintSaveData       = paintSaveData;

			if (IConfigurationBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription, VehiclePaintsConfigurationDescription>.TryRetrieveConfiguration(out VehiclePaintsConfigurationDescription paintZonesConfiguration))
				paintZonesConfiguration.TryGetPaintZone(paintSaveData.ZoneUniqueID, out _mainPaintZone);

			UniqueId appliedPaintUniqueID = _paintSaveData.AppliedPaintUniqueID;
			VehiclePaintPalette currentPaint = null;
			// An invalid id means no paint was saved, so the catalog lookup is skipped and a
			// default is picked below.
			if (appliedPaintUniqueID != UniqueId.Invalid)
			{
				currentPaint = RetrieveVehiclePaintPalette(vehicleModel, appliedPaintUniqueID);

				if (currentPaint == null)
				{
					Debug.LogError($"[ActorPaint] The paint {appliedPaintUniqueID} was not found in the catalog ! Zone : {_mainPaintZone}. Loaded vehicle model : {vehicleModel})");
					Debug.Log($"[ActorPaint] Defaulting that paint to first one of it's type.");
				}
			}

			// Reached both when nothing was saved and when the saved id is missing from the
			// catalog; without a main zone no default can be chosen and the paint stays null.
			if (currentPaint == null)
			{
				if(_mainPaintZone != null)
					currentPaint = vehicleModel.GetRandomDefaultPaint(_mainPaintZone);
			}

			if(currentPaint != null)
				SetDescription(currentPaint);
		}

		public void Delete()
		{
			_vehiclePaint     = null;
		}

		/// <summary>
		/// A non-null paint also overwrites the saved id, so a default picked in the constructor
		/// replaces a stale id. Null clears only the displayed paint and leaves the saved id as it
		/// was.
		/// </summary>
		public void SetDescription(VehiclePaintPalette vehiclePaint)
		{
			if (vehiclePaint != null)
			{
				_vehiclePaint = vehiclePaint;
				_paintSaveData.AppliedPaintUniqueID = vehiclePaint.UniqueId;
			}
			else
			{
				_vehiclePaint = null;
			}
		}

		protected virtual VehiclePaintPalette RetrieveVehiclePaintPalette(VehicleModel vehicleModel, UniqueId vehiclePaintPaletteUID)
		{
			return vehicleModel.GetPaintDescription(vehiclePaintPaletteUID);
		}
	}
}
