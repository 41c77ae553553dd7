/*
 * Appends the separator and the hash code of the vehicle's model description id, ahead of the
 * segment the wrapped formatter writes.
 */
using System.Text;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public class ModelDescDecorator:ISnapshotNameFormatterDecorator
    {
        public ModelDescDecorator(IVehicleSnapshotNameFormatter wrappee) : base(wrappee)
        {
        }

        public override void AppendOwnFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder)
        {
            nameBuilder.Append(separator);
            nameBuilder.Append(vehicleSaveData.ModelDescUniqueID.GetHashCode());
        }
    }
}
