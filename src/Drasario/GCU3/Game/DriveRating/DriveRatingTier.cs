/*
 * Serializable tier entry holding a points multiplier and a points range, which default to 1 and
 * 2000.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [System.Serializable]
    public sealed class DriveRatingTier
    {
        #region FIELDS

        [SerializeField]
        private float _multiplier = 1f;
        [SerializeField]
        private float _pointsRange = 2000f;
        #endregion

        #region PROPERTIES

        public float Multiplier => _multiplier;
        public float PointsRange => _pointsRange;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Example: a multiplier of 1.5 formats as Tier x1.5.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Tier x{0}", _multiplier);
        }

        #endregion
    }
}
