/*
 * Appends the separator and a rolling hash of the vehicle's paint entries, ahead of the segment
 * the wrapped formatter writes.
 */
using System.Text;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public class PaintsDecorator : ISnapshotNameFormatterDecorator
    {
        public PaintsDecorator(IVehicleSnapshotNameFormatter wrappee) : base(wrappee)
        {
        }

        public override void AppendOwnFormat(VehicleSaveData vehicleSaveData,  char separator, ref System.Text.StringBuilder nameBuilder)
        {
            nameBuilder.Append(separator);
            var paintHashCode = HASHCODE_BASE;
            // With no paints the appended value is 13, and one paint with hash p gives 481 + p.
            // Each step multiplies by 37, so the order of the paints changes the result.
            for (var i = 0; i < vehicleSaveData.PaintsData.Count; i++)
            {
                paintHashCode = HASHCODE_SEED * paintHashCode + vehicleSaveData.PaintsData[i].GetHashCode();
            }
            nameBuilder.Append(paintHashCode);
        }
    }
}
