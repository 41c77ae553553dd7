/*
 * A countdown race mode setup that adds a target time, in seconds, on top of the base setup's
 * optional highway traffic data.
 */
using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;
using Drasario.Serialization;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.Catalogs
{
    [MenuPath("Countdown Setup")]
    public class CountdownRaceModeSetup : IRaceModeSetup
    {
        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.Countdown;

        [Tooltip("Enter the time in seconds.")]
        [DtdSerializeField]
        private float _targetTime;

        public float TargetTime => _targetTime;

        public CountdownRaceModeSetup() { }

        /// <summary>
        /// Copies the target time from other; the base constructor keeps other's traffic setup
        /// unless a non-null override is given.
        /// </summary>
        public CountdownRaceModeSetup(in CountdownRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride)
            : base(other, trafficDataSetupOverride)
        {
            _targetTime = other._targetTime;
        }

        /// <summary>
        /// Passing null as the override makes the clone keep this setup's own traffic data.
        /// </summary>
        public override IRaceModeSetup Clone() => new CountdownRaceModeSetup(this, null);
    }
}
