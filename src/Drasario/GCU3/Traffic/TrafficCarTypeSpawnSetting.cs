/*
 * Configures one traffic car type: its spawn chance, default length and list of model spawn
 * settings. It picks a random vehicle preset weighted by each model's SpawnChanceRatio. The
 * weighting works by building a list in which each preset appears SpawnChanceRatio times, and a
 * uniform pick is then made from that list. The list is built on first use and cached.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Vehicle.Configuration;
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    [Serializable]
    public sealed class TrafficCarTypeSpawnSetting
    {
        [ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.NoFoldoutOnList)]
        [SerializeField]
        private List<TrafficCarModelSpawnSetting> _trafficModelsToSpawn = new List<TrafficCarModelSpawnSetting>();

        [SerializeField]
        private TrafficCarType _carType;

        [SerializeField]
        private float _spawnChancePercentage;

        [SerializeField]
        private float _defaultLength = 5f;

        /// <summary>
        /// Has no SerializeField, so it is runtime-only. It holds the weighted preset list once
        /// GetRandomVehiclePreset has built it.
        /// </summary>
        private List<VehiclePreset> _vehiclePresets = new List<VehiclePreset>();
        
        public TrafficCarType CarType => _carType;

        public float SpawnChancePercentage => _spawnChancePercentage;

        public List<TrafficCarModelSpawnSetting> TrafficModelsToSpawn => _trafficModelsToSpawn;

        public float DefaultLength => _defaultLength;


        public override string ToString()
        {
            return $"{_carType} Spawn Settings";
        }

        public VehiclePreset GetRandomVehiclePreset()
        {
            // The cache is built only when it is null or empty. If the settings give no entries,
            // it is rebuilt on every call.
            if (_vehiclePresets == null || _vehiclePresets.Count == 0)
            {
                _vehiclePresets = GetVehiclePresetsBySpawnChange();
            }

            var countModel = _vehiclePresets.Count;
            // The int overload of Random.Range excludes the maximum, so the index runs from 0 to
            // Count − 1. With no entries the range is 0 to 0, and the lookup that follows throws.
            int _modelIndex = UnityEngine.Random.Range(0, countModel);
            return _vehiclePresets[_modelIndex];
        }

        public List<VehiclePreset> GetVehiclePresetsBySpawnChange()
        {
            List<VehiclePreset> _presets = new List<VehiclePreset>();
            foreach (TrafficCarModelSpawnSetting _modelSpawn in _trafficModelsToSpawn)
            {
                // Example: ratios of 3 for model A and 1 for model B give the list A, A, A, B, so
                // A is picked three times in four. A ratio of zero or less adds no entries.
                for (int i = 0; i < _modelSpawn.SpawnChanceRatio; i++)
                {
                    _presets.Add(_modelSpawn.VehiclesPreset);
                }
            }

            return _presets;
        }
    }
}
