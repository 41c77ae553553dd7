/*
 * Supplies the car dealer loading title from the dealer description's localized name, and a
 * progression that grows linearly with unscaled loading time. With the default 30 seconds, 12
 * seconds gives 0.4, and any time past 30 stays at 1.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Computes the title and the progression of the loaded car
    /// </summary>
    [Serializable]
    public sealed class GCU3CarDealerLoadingHandler : IGCU3LoadingHandler
    {
        [SerializeField] private float _expectedDuration = 30f;

        public string ComputeTitle(IGameModeData gameModeData)
        {
            if (gameModeData is CarDealerGameModeData carDealerGameModeData)
            {
                return carDealerGameModeData.CarDealerDescription.LocalizedName.Text;
            }

            // Other data gives an empty title, which still replaces the screen's text, unlike a
            // null title.
            return "";
        }

        public float ComputeNormalizedProgression(float unscaledLoadingTime)
        {
            return Mathf.Clamp01(unscaledLoadingTime / _expectedDuration);
        }
    }
}
