/*
 * Describes a race setup that picks the free roaming game mode and adds nothing beyond the base
 * setup. Clone copies it through the copy constructor with no traffic override.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.GCU3.Game;

    [MenuPath("Free Roaming Setup")]
    public sealed class FreeRoamingRaceModeSetup : IRaceModeSetup
    {
        #region IRaceModeSetup

        /// <summary>
        /// Only selects the mode; this mode has no settings of its own.
        /// </summary>
        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.FreeRoaming;

        #endregion IRaceModeSetup

        public FreeRoamingRaceModeSetup() { }

        /// <summary>
        /// Copies nothing of its own and hands both the source and the traffic override to the base
        /// constructor.
        /// </summary>
        public FreeRoamingRaceModeSetup(in FreeRoamingRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride)
            : base(other, trafficDataSetupOverride)
        {
        }

        public override IRaceModeSetup Clone() => new FreeRoamingRaceModeSetup(this, null);
    }
}
