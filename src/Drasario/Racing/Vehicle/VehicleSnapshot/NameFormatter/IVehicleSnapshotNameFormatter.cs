/*
 * Appends text formatted from vehicle save data to a StringBuilder, using the given separator; the
 * builder is passed by ref, so an implementation may replace it.
 */
using System.Text;
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public interface IVehicleSnapshotNameFormatter : IDeletable
    {
        void AppendFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder);
    }
}
