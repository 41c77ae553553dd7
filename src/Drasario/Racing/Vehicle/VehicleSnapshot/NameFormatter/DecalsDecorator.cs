/*
 * Appends the separator and the hash code of the vehicle's decal body id, ahead of the segment the
 * wrapped formatter writes.
 */
using System.Text;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public class DecalsDecorator : ISnapshotNameFormatterDecorator
    {
        public DecalsDecorator(IVehicleSnapshotNameFormatter wrappee) : base(wrappee)
        {
        }

        public override void AppendOwnFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder)
        {
            nameBuilder.Append(separator);
            nameBuilder.Append(vehicleSaveData.DecalBodyCompleteUniqueID.GetHashCode());
        }
    }
}
