/*
 * Holds the serialized id of the TrafficSettings to use; the default constructor leaves it as
 * UniqueId.Invalid, and the other constructor stores the given id.
 */
using Drasario.Core;
using Drasario.Serialization;
using Drasario.GCU3.Traffic;

namespace Drasario.GCU3
{
    /// <summary>
    /// Class that contains persistent data related to traffic settings.
    /// </summary>
    public class TrafficDataSetup
    {
        /// <summary>
        /// No setter is exposed; within this class, only the constructor assigns the id.
        /// </summary>
        public UniqueId TrafficSettingsUniqueId => _trafficSettingsUniqueId;

        [DtdSerializeField]
        [UniqueIdLinkerAttribute(typeof(TrafficSettings))]
        private UniqueId _trafficSettingsUniqueId = UniqueId.Invalid;
        public TrafficDataSetup() { }
        public TrafficDataSetup(in UniqueId trafficSettingsUniqueId)
        {
            _trafficSettingsUniqueId = trafficSettingsUniqueId;
        }
    }
}
