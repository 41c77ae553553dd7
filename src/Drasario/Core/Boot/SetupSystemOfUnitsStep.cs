using Drasario.Common;
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using UnityEngine;

using Drasario.Core.Game;
using System.Globalization;

namespace Drasario.Core.Boot
{
    /// <summary>
    /// Setups the game SystemOfUnit to imperial if the current Region is not metric, otherwise to SI.
    /// </summary>
    public sealed class SetupSystemOfUnitsStep : IBootStep
    {
        #region Constants

        private const string BOOT_STEP_NAME = "Setup system of units";

        #endregion

        public SetupSystemOfUnitsStep()
            : base(BOOT_STEP_NAME)
        { }

        protected override async Task InternalProcess()
        {
            // Uses the OS current region, not the game's language setting; any non-metric region
            // gets Imperial.
            if (RegionInfo.CurrentRegion.IsMetric)
            {
                SystemOfUnits.CurrentSystem = SystemOfUnits.SI;
            }
            else
            {
                SystemOfUnits.CurrentSystem = SystemOfUnits.Imperial;
            }
            
            // The body is synchronous; this only satisfies the async signature.
            await Task.CompletedTask;
        }
    }
}
