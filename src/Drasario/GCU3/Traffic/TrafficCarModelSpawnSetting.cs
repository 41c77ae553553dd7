/*
 * Serializable entry that pairs an integer spawn chance ratio with a vehicle preset. ToString
 * returns the preset's text, or null when no preset is assigned.
 */
using System;
using Drasario.GCU3.Vehicle.Configuration;
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    [Serializable]
    public class TrafficCarModelSpawnSetting
    {
        public int SpawnChanceRatio => _spawnChanceRatio;
        public VehiclePreset VehiclesPreset => _vehiclesPreset;

        [SerializeField] private int _spawnChanceRatio;
        [SerializeField] private VehiclePreset _vehiclesPreset;
        
        public override string ToString()
        {
            return _vehiclesPreset?.ToString();
        }
    }
}
