/*
 * Name formatter that wraps nothing: it appends the separator and the vehicle's UniqueID, so
 * Delete has nothing to release.
 */
using System.Text;
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public class DefaultSnapshotNameFormatter : IVehicleSnapshotNameFormatter, IDeletable
    {
        public void AppendFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder)
        {
            nameBuilder.Append(separator);
            nameBuilder.Append(vehicleSaveData.UniqueID);
        }
        
        public void Delete()
        {
        }
    }
}
