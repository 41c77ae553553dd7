/*
 * Data for the wrong-way trigger: seconds of continuous wrong-way driving before it activates, 3
 * by default.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [UseVisualElements]
    public sealed class WrongWayDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region Vars
        [SerializeField, Header("WrongWay")] private float _delayBeforeActivationInS = 3;
        #endregion

        #region Getters
        public float DelayBeforeActivationInS => _delayBeforeActivationInS;
        #endregion
    }
}
