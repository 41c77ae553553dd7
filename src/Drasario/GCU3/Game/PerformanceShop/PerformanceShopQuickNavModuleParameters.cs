using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Parameters for QuickNavModule
    /// </summary>
    public sealed class PerformanceShopQuickNavModuleParameters : IGameModeModuleParameters
    {
        /// <summary>
        /// the duration of the travel between buildings pointed at by the camera
        /// </summary>
        [SerializeField] private float _navDurationBetweenBuildings;
        /// <inheritdoc cref="_navDurationBetweenBuildings"/>
        public float NavDurationBetweenBuildings => _navDurationBetweenBuildings;
        /// <inheritdoc />
        public float QuickNavFadeInDuration => _quickNavFadeInDuration;
        /// <inheritdoc />
        public float QuickNavFadeOutDuration => _quickNavFadeOutDuration;
        
        /// <summary>
        /// Both fades default to 0.3 seconds, so a workshop switch spends about 0.6 seconds fading
        /// in addition to the time between the two awaits.
        /// </summary>
        [SerializeField] private float _quickNavFadeInDuration = 0.3f;
        [SerializeField] private float _quickNavFadeOutDuration = 0.3f;
    }
}
