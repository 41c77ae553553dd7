/*
 * Empty data for the grazing trigger; its field and property sections hold nothing.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class GrazingTrafficDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region FIELDS

        #endregion

        #region PROPERTIES

        #endregion
    }
}
