/*
 * Time sensor whose date is the local wall-clock time at each call, read with DateTime.Now; its
 * asset carries no settings.
 */
using System;
using Drasario.Common;

using Random = System.Random;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(CurrentTimeSensorAsset), typeof(CurrentTimeSensor))]
    public sealed class CurrentTimeSensor : ITimeSensor<CurrentTimeSensorAsset>
    {
        #region Methods

        protected override DateTime RetrieveDate()
        {
            return DateTime.Now;
        }

        #endregion
    }
}
