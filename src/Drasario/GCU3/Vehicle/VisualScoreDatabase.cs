/*
 * Holds a serialized list of visual score settings and finds one either by its unique id or by the
 * score range that contains a given score. Both searches return the first match in list order, or
 * null when nothing matches.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Data related to the visual score of vehicles
    /// </summary>
    [UseVisualElements]
    public sealed class VisualScoreDatabase : ScriptableObject
    {
        #region SERIALIZEFIELD
        [SerializeField]
        private List<VisualScoreSettings> _visualScoreSettings;
        #endregion

        #region PUBLIC METHODS
        public VisualScoreSettings GetVisualScoreSettingsOfId(UniqueId visualScoreSettingsUId)
        {
            foreach (VisualScoreSettings visualScoreSettings in _visualScoreSettings)
            {
                if (visualScoreSettings.UniqueId == visualScoreSettingsUId)
                    return visualScoreSettings;
            }

            return default;
        }

        public VisualScoreSettings GetVisualScoreSettingsForScore(int visualScore)
        {
            foreach (VisualScoreSettings visualScoreSettings in _visualScoreSettings)
            {
                // Both ends of the range are inclusive: for a range of 100 to 199, a score of 199
                // matches and 200 does not. When ranges overlap, the earlier entry wins.
                if (visualScore >= visualScoreSettings.VisualScoreRange.x && visualScore <= visualScoreSettings.VisualScoreRange.y)
                    return visualScoreSettings;
            }
            return default;
        }
        #endregion
    }
}
