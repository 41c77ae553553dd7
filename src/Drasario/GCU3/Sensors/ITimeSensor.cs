/*
 * Abstract sensor that turns a date from a subclass into a float. During Setup, the asset's time
 * unit picks which part of the date is returned. Setup must run before RetrieveValue, because the
 * converter delegate stays null until then. Dispose clears the asset and the delegate.
 */
using System;
using UnityEngine;
using Drasario.Game.Actor;

namespace Drasario.GCU3.Sensors
{
    public abstract class ITimeSensor<t_asset> : ISensor where t_asset : ITimeSensorAsset
    {
        #region Properties
        protected t_asset SensorAsset => _sensorAsset;
        #endregion 
        #region Members
        private t_asset _sensorAsset;
        private Func<DateTime, float> _valueRetrievingDelegate;
        
        #endregion
        #region Methods -------------------------------------------------------------------------

        public virtual void Dispose()
        {
            _sensorAsset = default;
            _valueRetrievingDelegate = null;
        }

        public virtual void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            // The cast throws if the asset is not of type t_asset.
            _sensorAsset = (t_asset)sensorAsset;

            // Choosing the converter once here keeps RetrieveValue free of the switch on every
            // call. A unit without a case throws at setup time, not later when a value is read.
            switch (SensorAsset.TimeUnit)
            {
                case ITimeSensorAsset.SensorTimeUnit.Tick:
                    _valueRetrievingDelegate = OutputTicks;
                    break;
                case ITimeSensorAsset.SensorTimeUnit.Second:
                    _valueRetrievingDelegate = OutputSeconds;
                    break;
                case ITimeSensorAsset.SensorTimeUnit.Minute:
                    _valueRetrievingDelegate = OutputMinutes;
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public float RetrieveValue()
        {
            return _valueRetrievingDelegate(RetrieveDate());
        }

        private float OutputTicks(DateTime dateTime) => dateTime.Ticks;
        /// <summary>
        /// Returns only the seconds component, from 0 to 59, not a total. For example, 10:05:30
        /// gives 30.
        /// </summary>
        private float OutputSeconds(DateTime dateTime) => dateTime.Second;
        /// <summary>
        /// Returns only the minutes component, from 0 to 59. For example, 10:05:30 gives 5.
        /// </summary>
        private float OutputMinutes(DateTime dateTime) => dateTime.Minute;
        
        /// <summary>
        /// Subclasses decide which date is measured; RetrieveValue calls this method once per read.
        /// </summary>
        protected abstract DateTime RetrieveDate();
        

        #endregion Methods
    }
}
