/*
 * Data for the max-velocity trigger: the fraction of top velocity to reach, from 0 to 1 with 0.95
 * by default, and the velocity sensor asset the trigger fetches.
 */
using UnityEngine;

using Drasario.GCU3.Sensors;


namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class MaxVelocityDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region Vars
        [SerializeField, Range(0.0f, 1.0f)] private float _percentage = 0.95f;
        [SerializeField, Header("Max Velocity")] private VelocitySensorAsset _velocitySensorAsset;
        #endregion

        #region Getters

        public float Percentage => _percentage;
        public VelocitySensorAsset VelocitySensorAsset => _velocitySensorAsset;
        #endregion
    }
}
