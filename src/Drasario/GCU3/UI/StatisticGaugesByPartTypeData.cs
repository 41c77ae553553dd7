/*
 * Serializable per-part-type setting that says which vehicle statistic gauges to display. It holds
 * one part type id plus one flag per statistic; all flags are off and the id is Invalid until set
 * in the inspector. Entries are looked up by StatisticGaugesToShowByPartType.
 */
using System;
using System.Runtime.CompilerServices;

using UnityEngine;

using Unity.Mathematics;

using Drasario.Core;
using Drasario.Game;

using Drasario.Racing.Catalogs;
using Drasario.Racing.UI;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.GCU3.UI
{
    [System.Serializable]
    public class StatisticGaugesByPartTypeData
    {
        /// <summary>
        /// Key matched by GetGaugeToShowFromPartTypeUniqueId; the linker attribute ties it to
        /// VehiclePartTypeDescription ids.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private UniqueId _partTypeUniqueId = UniqueId.Invalid;
        public UniqueId PartTypeUniqueId => _partTypeUniqueId;

        [SerializeField]
        private bool _maxSpeed = default;
        public bool MaxSpeed => _maxSpeed;

        [SerializeField]
        private bool _acceleration = default;
        public bool Acceleration => _acceleration;

        [SerializeField]
        private bool _horsePower = default;
        public bool HorsePower => _horsePower;

        [SerializeField]
        private bool _brake = default;
        public bool Brake => _brake;

        [SerializeField]
        private bool _handling = default;
        public bool Handling => _handling;

        [SerializeField]
        private bool _weight = default;
        public bool Weight => _weight;
    }
}
