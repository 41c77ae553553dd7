using System;
using System.Collections.Generic;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	// Paints are classified in multiple categories.
	// If a part has multiple categories, each category has it's own paint material that is overlayed to the base unpainted color.
	// Each paint material has a slot number, which tells us which set of instance settings should be fetched.
	public class VehicleActorPaintComposition : IDisposable
	{
		private VehiclePaintsConfigurationDescription _configuration;
		/// <summary>
		/// One list per shader applier, indexed by apply slot; a slot holds the settings of the
		/// zone mapped to it, or null.
		/// </summary>
		private Dictionary<IPaintShaderApplier, List<IPaintSettings>> _shaderAppliersData = new();
		/// <summary>
		/// Indexed like _configuration.Zones; stays null if the configuration could not be
		/// retrieved, which disables refreshing.
		/// </summary>
		private IPaintSettings[] _paintSettingsByZone;

		public VehicleActorPaintComposition()
		{
			if (!IConfigurationBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription, VehiclePaintsConfigurationDescription>.TryRetrieveConfiguration(out _configuration))
				return;

			List<VehiclePaintZone> zones = _configuration.Zones;
			_paintSettingsByZone = new IPaintSettings[zones.Count];
			foreach (VehiclePaintZone paintZone in zones)
			{
				if (_configuration.TryGetShaderApplierIndexing(paintZone, out VehiclePaintsConfigurationDescription.ShaderApplierIndexing shaderIndexing))
				{
					if (!_shaderAppliersData.TryGetValue(shaderIndexing.ShaderApplier, out List<IPaintSettings> paintSettingsList))
					{
						paintSettingsList = new List<IPaintSettings>();
						_shaderAppliersData.Add(shaderIndexing.ShaderApplier, paintSettingsList);
					}

					// Pads with nulls so every slot used by a zone exists. For example, slots 0
					// and 3 on one applier give a list of four entries.
					while (shaderIndexing.PaintZoneApplySlot >= paintSettingsList.Count)
						paintSettingsList.Add(null);
				}
			}
		}

		public void Dispose()
		{
			_shaderAppliersData.Clear();
			if (_paintSettingsByZone != null)
			{
				for (int i = 0; i < _paintSettingsByZone.Length; i++)
				{
					_paintSettingsByZone[i] = null;
				}
			}

			_configuration = null;
		}

		public void Apply(MeshRenderer renderer)
		{
			foreach (var keyPair in _shaderAppliersData)
			{
				keyPair.Key.TryApply(renderer, keyPair.Value);
			}
		}

		/// <summary>
		/// From a list of paint palettes (that should be all painted by different factions) and a forced paint override, determine which paint settings shall be applied on which paint zone of the composition.
		/// </summary>
		/// <param name="sortedPaintPalettes">Should be sorted by faction order, so that first one takes priority.</param>
		/// <param name="forcedPaintDescription">Use this one if you want to force a paint when applying those settings</param>
		/// <returns>true if the settings have actually changed, false otherwise</returns>
		public bool TryRefreshDisplayedSettings(List<VehicleActorPaint> sortedPaintPalettes, VehiclePaintPalette forcedPaintDescription = null)
		{
			// Nothing to compose without a configuration or zones; reports no change.
			if (_configuration == null || _paintSettingsByZone == null || _paintSettingsByZone.Length == 0)
				return false;

			List<VehiclePaintZone> zones = _configuration.Zones;

			bool hasChanged = false;

			// Cleared first so zones not covered by any palette this time end up null instead of
			// keeping last call's settings.
			for (int i = 0; i < _paintSettingsByZone.Length; i++)
			{
				_paintSettingsByZone[i] = null;
			}

			int paintPalettesCount = sortedPaintPalettes.Count;
			if (paintPalettesCount > 0)
			{
				for (int i = 0; i < paintPalettesCount; i++)
				{
					// The forced paint replaces only the palette whose main zone matches its own;
					// every other palette keeps its current paint.
					var paintDescription = forcedPaintDescription?.GetMainZone() == sortedPaintPalettes[i]?.MainPaintZone ? forcedPaintDescription : sortedPaintPalettes[i].VehiclePaint;
					if (paintDescription == null)
						continue;

					foreach (VehicleZonedPaint zonedPaint in paintDescription.ZonedPaints)
					{
						// Assumes every zoned paint belongs to a configured zone; a zone missing
						// from the list gives -1 and an out-of-range index.
						int zoneIndex = zones.IndexOf(zonedPaint.PaintZone);
						// The first palette in the list wins a zone, so later palettes fill only
						// zones still empty.
						if (_paintSettingsByZone[zoneIndex] == null)
							_paintSettingsByZone[zoneIndex] = zonedPaint.PaintSettings;
					}
				}
			}

			for (int i = 0; i < zones.Count; i++)
			{
				if (_configuration.TryGetShaderApplierIndexing(zones[i], out VehiclePaintsConfigurationDescription.ShaderApplierIndexing paintZoneIndexing))
				{
					// Compares by reference before overwriting the slot; all slots are still
					// written even once a change is found.
					if (!hasChanged)
					{
						// if one of the applied setting is not the same instance, then it has changed
						if (_shaderAppliersData[paintZoneIndexing.ShaderApplier][paintZoneIndexing.PaintZoneApplySlot] != _paintSettingsByZone[i])
							hasChanged = true;
					}

					_shaderAppliersData[paintZoneIndexing.ShaderApplier][paintZoneIndexing.PaintZoneApplySlot] = _paintSettingsByZone[i];
				}
			}

			return hasChanged;
		}
	}
}
