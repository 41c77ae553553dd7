/*
 * Asset choosing the unit EngineOutputSensor reports: torque in newton-metres or pound-feet, or
 * power in kilowatts or horsepower.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class EngineOutputSensorAsset : ScriptableSensorAsset
    {
        #region Enums

        public enum Metric
        {
            TorqueNewtonMetres,
            TorquePoundFeet,
            PowerKilowatts,
            PowerHorsepower
        }

        #endregion

        #region Properties

        public Metric ChosenMetric { get => _chosenMetric; }

        #endregion

        #region Fields

        /// <summary>
        /// New assets default to horsepower.
        /// </summary>
        [SerializeField]
        private Metric _chosenMetric = Metric.PowerHorsepower;

        #endregion
    }
}
