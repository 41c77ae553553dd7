/*
 * Base data asset for triggers: holds a points curve and returns its value at a cursor, which
 * triggers pass as their active duration.
 */
using UnityEngine;

using Drasario.Common;


namespace Drasario.GCU3.Game.DriveRating
{
    [UseVisualElements]
    public abstract class IDriveRatingTriggerData : ScriptableObject
    {
        #region Vars
        [SerializeField] private AnimationCurve _pointsCurve = new AnimationCurve();
        #endregion

        #region Methods

        public float ComputeDriveRatingPoints(float cursor = 0.0f)
        {
            return _pointsCurve.Evaluate(cursor);
        }
        #endregion
    }
}
