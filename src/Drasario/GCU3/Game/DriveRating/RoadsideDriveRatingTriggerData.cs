/*
 * Data for the roadside trigger: how many wheels must be on the roadside, 3 by default, and the
 * minimum speed, which the trigger converts to m/s.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Core;


namespace Drasario.GCU3.Game.DriveRating
{
    [UseVisualElements]
    public sealed class RoadsideDriveRatingTriggerData : IDriveRatingTriggerData
    {
        [SerializeField, Header("Roadside")] private int _roadsideWheelCount = 3;

        [SerializeField] private Speed _minimalSpeed;
        
        #region Getters
        public int RoadsideWheelCount => _roadsideWheelCount;
        public Speed MinimalSpeed { get => _minimalSpeed; }
        #endregion
    }
}
