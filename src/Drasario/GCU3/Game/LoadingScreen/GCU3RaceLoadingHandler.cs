/*
 * Titles the loading screen with the race name when the data is race mode data, and reports
 * progression as unscaled elapsed time divided by the expected duration, clamped to 0..1; at the
 * default 30 seconds, 45 seconds reads as 1.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Traffic;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Computes the title and the progression of the loaded race depending on its configuration
    /// </summary>
    [Serializable]
    public sealed class GCU3RaceLoadingHandler : IGCU3LoadingHandler
    {
        [SerializeField] private float _expectedDuration = 30f;

        public string ComputeTitle(IGameModeData gameModeData)
        {
            if (gameModeData is GCU3RaceModeData raceModeData)
            {
                return raceModeData.Race.RaceName;
            }

            // Other data gives an empty title, which still replaces the existing text.
            return "";
        }

        public float ComputeNormalizedProgression(float unscaledLoadingTime)
        {
            return Mathf.Clamp01(unscaledLoadingTime / _expectedDuration);
        }
    }
}
