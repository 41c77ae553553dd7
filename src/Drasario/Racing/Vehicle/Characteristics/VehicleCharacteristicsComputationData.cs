/*
 * Sums per-characteristic levels for a vehicle from the influences of its installed parts. The
 * parts come either from a live vehicle actor or from save data resolved through the vehicle
 * catalog. UpdateCharacteristics clears the sums and rebuilds them; each part's influences are
 * evaluated at the part's level and added per characteristic, so parts affecting the same
 * characteristic stack. UpdateDynamicSettings then copies these sums into a DynamicSettings,
 * scaling many of them by one minus a matching degradation level. Delete sets the dictionaries to
 * null, so the instance cannot be updated afterwards.
 */
using System;
using System.Collections.Generic;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Vehicle.Characteristics
{
	public class VehicleCharacteristicsComputationData : IVehicleCharacteristicsComputationData, IDeletable
	{
		/// <summary>
		/// Each constructor sets only one of these two sources; UpdateCharacteristics checks the
		/// actor first.
		/// </summary>
		private IVehicleActor _actor;
		private VehicleSaveData _vehicleSaveData;

		/// <summary>
		/// Summed influence per characteristic, using a custom comparer; a characteristic with no
		/// entry reads as 0.
		/// </summary>
		private Dictionary<Drasario.Racing.Catalogs.DynamicCharacteristic, float> _characteristicsInfluencers = new (new DynamicCharacteristicComparer());
		/// <summary>
		/// Scratch map that is filled and emptied within a single rebuild; only the sums persist
		/// afterwards.
		/// </summary>
		private Dictionary<UniqueId, VehiclePart> _partsByType = new Dictionary<UniqueId, VehiclePart>();

		public VehicleCharacteristicsComputationData(VehicleSaveData vehicleSaveData)
		{
			_vehicleSaveData = vehicleSaveData;
			// The computation runs at once, so a null save data makes the constructor throw
			// InvalidOperationException.
			UpdateCharacteristics();
		}

		public VehicleCharacteristicsComputationData(IVehicleActor actor)
		{
			_actor = actor;
			UpdateCharacteristics();
		}

		public void UpdateCharacteristics()
		{
			// Clearing first keeps repeated calls from adding the same part influences twice.
			_characteristicsInfluencers.Clear();
			_partsByType.Clear();

			if (_actor != null)
			{
				ConstructFromActor(_actor);
			}
			else if (_vehicleSaveData != null)
			{
				// If the catalog is missing or not loaded, this logs an error and leaves the sums
				// empty, so every level reads 0.
				ConstructFromSaveData_SubOptimal(_vehicleSaveData);
			}
			else
			{
				throw new InvalidOperationException("No actor nor vehicle save data to compute characteristics from.");
			}
		}

		public void UpdateDynamicSettings(Drasario.Vehicle.DynamicSettings dynamicSettings)
		{
			const float inverseMaskFactor = 1.0f;

			// Example: a reduction level of 0.4 with degradation 0.25 gives 0.4 × (1 - 0.25) =
			// 0.3; a degradation of 1 cancels the level entirely.
			dynamicSettings.MassLevel = GetDynamicLevel(DynamicCharacteristic.BodyMassReduction) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.BodyMassReductionDegradation));
			dynamicSettings.EngineRpmLevel = GetDynamicLevel(DynamicCharacteristic.RPMMax);
			dynamicSettings.EngineLowRpmTorqueCurveLevel = GetDynamicLevel(DynamicCharacteristic.TorqueLowRPM) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.TorqueLowRPMDegradation));
			dynamicSettings.EngineHighRpmTorqueCurveLevel = GetDynamicLevel(DynamicCharacteristic.TorqueHighRPM) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.TorqueHighRPMDegradation));
			dynamicSettings.GearBoxEfficiencyLevel = GetDynamicLevel(DynamicCharacteristic.GearEfficiency) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.GearEfficiencyDegradation));
			dynamicSettings.GearBoxRatioLevel = GetDynamicLevel(DynamicCharacteristic.GearRatio) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.GearRatioDegradation));
			dynamicSettings.GearBoxShiftingLevel = GetDynamicLevel(DynamicCharacteristic.GearShifting);
			dynamicSettings.DriftToLongitudinalBoostLevel = GetDynamicLevel(DynamicCharacteristic.SpeedLateralToLongitudinalConversion);
			dynamicSettings.BrakingLevel = GetDynamicLevel(DynamicCharacteristic.Brake) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.BrakeDegradation));
			dynamicSettings.KersLevel = GetDynamicLevel(DynamicCharacteristic.KERSEfficiency);
			dynamicSettings.AeroLoadLevel = GetDynamicLevel(DynamicCharacteristic.AeroLoad) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.AeroLoadDegradation));
			dynamicSettings.AeroDampingLevel = GetDynamicLevel(DynamicCharacteristic.AeroDamping);
			dynamicSettings.AeroLateralDampingLevel = GetDynamicLevel(DynamicCharacteristic.AeroLateralDamping);
			dynamicSettings.LateralFrictionLevel = GetDynamicLevel(DynamicCharacteristic.FrictionLateral) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.FrictionLateralDegradation));
			dynamicSettings.LongitudinalFrictionLevel = GetDynamicLevel(DynamicCharacteristic.FrictionLongitudinal) * (inverseMaskFactor - GetDynamicLevel(DynamicCharacteristic.FrictionLongitudinalDegradation));
		}

		public virtual DynamicSettings ConstructDynamicSettings(object optionalParameters = null)
		{
			DynamicSettings dynamicSettings = new DynamicSettings(0f);
			UpdateDynamicSettings(dynamicSettings);
			return (dynamicSettings);
		}

		/// <summary>
		/// A characteristic that no part influences returns 0.
		/// </summary>
		public float GetDynamicLevel(DynamicCharacteristic dynamicCharacteristic)
		{
			if (_characteristicsInfluencers.TryGetValue(dynamicCharacteristic, out float influence))
			{
				return influence;
			}

			return 0.0f;
		}

		public virtual void Delete()
		{
			_characteristicsInfluencers.Clear();
			_partsByType.Clear();
			_characteristicsInfluencers = null;
			_partsByType = null;
			_actor = null;
			_vehicleSaveData = null;
		}

		#region private methods

		void ConstructFromActor(IVehicleActor actor)
		{
			_partsByType.Clear();

			foreach ((VehiclePartTypeDescription description, VehicleActorPart part) in actor.PartsModule.PartsByType)
			{
				// Dictionary.Add throws ArgumentException if two entries share a type id.
				_partsByType.Add(description.UniqueId, part.VehiclePart);
			}

			PopulateDataFromParts(_partsByType);

			_partsByType.Clear();
		}

		private void ConstructFromSaveData_SubOptimal(VehicleSaveData vehicleSaveData)
		{
			VehicleCatalog vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehicleCatalog>();

			if (vehicleSaveData == null || vehicleCatalog == null || !vehicleCatalog.IsCatalogLoaded)
			{
				Drasario.Common.Logger.LogError(GetType().Name,
					"Can not ConstructFromSaveData_SubOptimal : "
					+ (vehicleSaveData == null ? "No vehicle data " : "")
					+ (vehicleCatalog == null ? "No vehicle catalog " : (!vehicleCatalog.IsCatalogLoaded ? "Vehicle Catalog is not loaded" : "")));

				return;
			}

			VehicleModel vehicle = vehicleSaveData.VehicleModel;
			_partsByType.Clear();

			foreach (VehiclePartSaveData part in vehicleSaveData.PartsData)
			{
				// Save entries whose part description cannot be resolved in the vehicle model are
				// skipped.
				VehiclePart operablePart = vehicle.GetPartDescription(part.TypeUniqueID, part.CurrentPartUniqueID);
				if (operablePart != null)
				{
					_partsByType.Add(operablePart.PartTypeId, operablePart);
				}
			}

			PopulateDataFromParts(_partsByType);

			_partsByType.Clear();
		}

		private void PopulateDataFromParts(Dictionary<UniqueId, VehiclePart> partsByType)
		{
			foreach(VehiclePart part in partsByType.Values)
			{
				VehiclePartTypeInfluences influences = part.PartCollection.PartTypeInfluences;
				// A part whose collection has no type influences contributes nothing.
				if (influences != null)
				{
					AddPartInfluence(influences, part.Level);
				}
			}
		}

		void AddPartInfluence(VehiclePartTypeInfluences influences, int partLevel)
		{
			foreach (VehicleLeveledInfluences vli in influences.Influences)
			{
				// Each leveled influence is evaluated at the part's own level before it is added.
				float tempInfluence = vli.GetInfluence(partLevel);
				AddCharacteristicInfluence(vli.Characteristic, tempInfluence);
			}
		}

		/// <summary>
		/// The first contribution inserts the value and later ones add to it, e.g. two parts giving
		/// 0.1 and 0.2 to the same characteristic sum to 0.3.
		/// </summary>
		void AddCharacteristicInfluence(DynamicCharacteristic dynamicCharacteristic, float influence)
		{
			if (!_characteristicsInfluencers.ContainsKey(dynamicCharacteristic))
			{
				_characteristicsInfluencers.Add(dynamicCharacteristic, influence);
			}
			else
			{
				_characteristicsInfluencers[dynamicCharacteristic] += influence;
			}
		}

		#endregion
	}
}
