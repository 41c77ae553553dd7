/*
 * Serialized settings for the duel race mode, reported under the Duel game mode: a damage delay in
 * seconds, a total life value and the vehicle preset bank used by AI opponents.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Traffic;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Game;
using Drasario.Serialization;
using Drasario.TrackNetwork;
using UnityEngine;

namespace Drasario.GCU3
{
    [MenuPath(menuPath: "Duel Setup")]
    public class DuelRaceModeSetup : IRaceModeSetup
    {
        [DtdSerializeField]
        [Tooltip("How many seconds before make damages to a player.")]
        private int _counterDelay = 10;

        [DtdSerializeField]
        [Tooltip("[1 pv = 1 meter of gap]")]
        private int _totalLife = 1000;

        [DtdSerializeField]
        [Tooltip("IA will use this bank of vehicles.")]
        [UniqueIdLinker(typeof(VehiclePresetBank))]
        private UniqueId _iaVehiclePresetBankId;

        public override ProjectSpecificGameMode GameMode => GCU3.Game.GCU3SpecificGameModes.Duel;

        public int CounterDelay => _counterDelay;
        public int TotalLife => _totalLife;
        public UniqueId IaVehiclePresetBankId => _iaVehiclePresetBankId;

        /// <summary>
        /// A copy with the same delay, life and vehicle bank; the traffic setup is shared.
        /// </summary>
        public DuelRaceModeSetup() { }

        /// <summary>
        /// Copies the delay and life from other and passes other with the traffic override to the
        /// base constructor. The bank id comes from the override when it has a value, and otherwise
        /// from other.
        /// </summary>
        public DuelRaceModeSetup(in DuelRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride, in UniqueId? iaVehiclePresetBankIdOverride)
            : base(other, trafficDataSetupOverride)
        {
            _counterDelay = other._counterDelay;
            _totalLife = other._totalLife;
            _iaVehiclePresetBankId = iaVehiclePresetBankIdOverride ?? other._iaVehiclePresetBankId;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so reference-type fields, including any held by
        /// the base, are shared with the original.
        /// </summary>
        public override IRaceModeSetup Clone() => (DuelRaceModeSetup)MemberwiseClone();
    }
}
