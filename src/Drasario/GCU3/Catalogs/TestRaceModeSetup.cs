/*
 * Declares the setup for the Test game mode; it adds no fields of its own, so copying only passes
 * the source and traffic override to the base constructor.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Setup for the Test game mode, with no extra fields.
    /// </summary>
    [MenuPath("Test Setup")]
    public class TestRaceModeSetup : IRaceModeSetup
    {
        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.Test;

        public TestRaceModeSetup() { }

        public TestRaceModeSetup(in TestRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride)
            : base(other, trafficDataSetupOverride)
        {
        }

        /// <summary>
        /// Clone goes through the copy constructor with a null traffic override.
        /// </summary>
        public override IRaceModeSetup Clone() => new TestRaceModeSetup(this, null);
    }
}
