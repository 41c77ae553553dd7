/*
 * Returns null as the title, so the loading screen keeps its existing title text, and reports
 * progression as unscaled loading time over the expected duration, clamped to 0..1.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Racing;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Used for default game mode, it provides no title.
    /// </summary>
    [Serializable]
    public sealed class GCU3DefaultLoadingHandler : IGCU3LoadingHandler
    {
        [SerializeField] private float _expectedDuration = 30f;

        public string ComputeTitle(IGameModeData gameModeData)
        {
            return null;
        }

        public float ComputeNormalizedProgression(float unscaledLoadingTime)
        {
            return Mathf.Clamp01(unscaledLoadingTime / _expectedDuration);
        }
    }
}
