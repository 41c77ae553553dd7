/*
 * Asset selecting which acceleration component an AccelerationSensor reports.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class AccelerationSensorAsset : ScriptableSensorAsset
    {
        #region Enums

        public enum Axis
        {
            Lateral,
            Longitudinal,
            Combined
        }

        #endregion

        #region Properties

        public Axis ChosenAxis { get => _axis; }

        #endregion

        #region Fields

        /// <summary>
        /// Left unset, this serializes as Lateral, the enum's zero value.
        /// </summary>
        [SerializeField]
        private Axis _axis;

        #endregion
    }
}
