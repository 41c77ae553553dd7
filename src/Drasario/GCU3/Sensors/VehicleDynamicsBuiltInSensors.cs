using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    /// <summary>
    /// Exposes some predefined <see cref="ScriptableSensorAsset"/> for easier access (instead of using Inspector to pick one)
    /// </summary>
    public static class VehicleDynamicsBuiltInSensors
    {
        #region Public fields
        /// <summary>
        /// Created at first access of the class, not saved as project assets, so each is a single
        /// shared key per run.
        /// </summary>
        public static readonly GearBoxRatioSensorAsset GearBoxRatio = ScriptableObject.CreateInstance<GearBoxRatioSensorAsset>() ;
        public static readonly VelocitySensorAsset Velocity = ScriptableObject.CreateInstance<VelocitySensorAsset>();
        public static readonly TotalDistanceSensorAsset TotalDistance = ScriptableObject.CreateInstance<TotalDistanceSensorAsset>();
        #endregion
    }

}
