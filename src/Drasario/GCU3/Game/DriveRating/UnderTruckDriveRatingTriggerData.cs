/*
 * Data for the under-truck trigger: seconds after a counted crossing before another can count.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class UnderTruckDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region Vars
        [SerializeField, Header("Crossing Under Truck")] private float _cooldown = 1.06f;
        #endregion

        #region Getters
        public float Cooldown => _cooldown ;
        #endregion
    }
}
