/*
 * Deletable vehicle statistics tied to save data and characteristics computation data; computes
 * VehicleStatisticsData asynchronously and writes to or reads from a serialization writer and
 * reader.
 */
using Drasario.Common;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using System.Threading.Tasks;

namespace Drasario.Racing.Vehicle.Statistics
{
    public interface IVehicleStatistics : IDeletable
    {
        VehicleSaveData SaveData { get; }
        IVehicleCharacteristicsComputationData CharacteristicsComputationData { get; }

        Task<VehicleStatisticsData> ComputeStatisticsAsync(object optionalearameters = null);

        void Write(SerializationWriter writer);

        void Read(SerializationReader reader);
    }
}
