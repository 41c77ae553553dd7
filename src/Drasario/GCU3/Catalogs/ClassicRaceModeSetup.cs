/*
 * Holds the settings of a classic race: the rank limit for a win, the opponent count, the player's
 * starting position and the vehicle preset bank the AI cars draw from. Fields are serialized and
 * exposed through read-only properties. The rank limit is clamped when read, not when set, so the
 * stored value can stay at or below 1. The copy constructor lets a caller replace the opponent
 * count and the preset bank, and Clone calls it with no overrides.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Serialization;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle.Configuration;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    [MenuPath("Classic Setup")]
    public sealed class ClassicRaceModeSetup : IRaceModeSetup
    {
        /// <summary>
        /// Rank limit for a win; values at or below 1 are read as 1 by the property.
        /// </summary>
        [Tooltip("If the final rank is superior to that number, the player loose."), DtdSerializeField] private float _minimumRankingToWin;
        /// <summary>
        /// Starts at 7 unless a serialized value replaces it; the copy constructor overwrites it
        /// with the override or with the source's count.
        /// </summary>
        [Tooltip("Number of opponents in the race."), DtdSerializeField] private int _opponentCount = 7;
        [Tooltip("Starting position of the player."), DtdSerializeField] private int _playerPlacement;
        [Tooltip("IAs will use this bank of vehicles."), DtdSerializeField, UniqueIdLinker(typeof(VehiclePresetBank))] UniqueId _iaVehiclePresetBankId;

        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.Classic;

        public float MinimumRankingToWin
        {
            get
            {
                // Values up to and including 1 are clamped to 1 with a warning, so only the winner
                // wins.
                if (_minimumRankingToWin <= 1.0f)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.RaceModes.Classic>(GetType().Name, "The \"Minimum Ranking To Win\" is equals (or lower) to zero. This won't work, clamping its value to 1.");
                    return 1.0f;
                }

                return _minimumRankingToWin;
            }
        }

        public int OpponentCount => _opponentCount;
        public int PlayerPlacement => _playerPlacement;
        public UniqueId IaVehiclePresetBankId => _iaVehiclePresetBankId;

        public ClassicRaceModeSetup() { }

        /// <summary>
        /// Copies the setup; a given override replaces the copied value.
        /// </summary>
        public ClassicRaceModeSetup(in ClassicRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride,
            in int? opponentCountOverride, in UniqueId? iaVehiclePresetBankIdOverride)
            : base(other, trafficDataSetupOverride)
        {
            _minimumRankingToWin = other._minimumRankingToWin;
            // A null override keeps the source's count; for example, passing 3 gives three
            // opponents whatever the source held.
            _opponentCount = opponentCountOverride ?? other._opponentCount;
            _playerPlacement = other._playerPlacement;
            _iaVehiclePresetBankId = iaVehiclePresetBankIdOverride ?? other._iaVehiclePresetBankId;
        }

        /// <summary>
        /// Passing null for every override leaves each field of this class copied from this setup.
        /// </summary>
        public override IRaceModeSetup Clone() => new ClassicRaceModeSetup(this, null, null, null);
    }
}
