/*
 * Has no settings of its own. It only tells the factory which sensor to create and serves as the
 * actor's cache key.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class TotalDistanceSensorAsset : ScriptableSensorAsset
    {
        #region Properties -----------------------------------------------------------

        #endregion

        #region Members ---------------------------------------------------------------
        #endregion
    }
}
