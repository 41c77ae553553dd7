/*
 * Data for the overtaking trigger: seconds after a counted overtake before another can count.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class OvertakingDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region Vars
        [SerializeField, Header("Overtaking")] private float _cooldown = 1.06f;
        #endregion

        #region Getters
        public float Cooldown => _cooldown;
        #endregion
    }
}
