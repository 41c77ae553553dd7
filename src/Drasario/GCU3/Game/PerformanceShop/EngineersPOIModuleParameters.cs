using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Parameters for EngineersPOIModule
    /// </summary>
    public sealed class EngineersPOIModuleParameters : ScriptableObject
    {
        /// <summary>
        /// The database that indicate all free spots positions and the spot capabilities of an engineer
        /// </summary>
        [Tooltip("References the spots database")]
        [SerializeField] private EngineerSpotsDatabase _engineerSpotsDatabase;
        /// <inheritdoc cref="_engineerSpotsDatabase"/>
        public EngineerSpotsDatabase EngineerSpotsDatabase => _engineerSpotsDatabase;
    }
}
