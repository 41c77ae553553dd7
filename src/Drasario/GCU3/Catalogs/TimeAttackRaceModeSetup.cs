/*
 * Describes a race setup that picks the time attack game mode and adds nothing beyond the base
 * setup. Clone copies it through the copy constructor with no traffic override.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.GCU3.Game;

    [MenuPath("TimeAttack Setup")]
    public class TimeAttackRaceModeSetup : IRaceModeSetup
    {
        #region IRaceModeSetup

        /// <summary>
        /// Only selects the mode; this mode has no settings of its own.
        /// </summary>
        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.TimeAttack;

        #endregion IRaceModeSetup

        public TimeAttackRaceModeSetup() { }

        /// <summary>
        /// Copies nothing of its own and hands both the source and the traffic override to the base
        /// constructor.
        /// </summary>
        public TimeAttackRaceModeSetup(in TimeAttackRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride)
            : base(other, trafficDataSetupOverride)
        {
        }

        public override IRaceModeSetup Clone() => new TimeAttackRaceModeSetup(this, null);
    }
}
