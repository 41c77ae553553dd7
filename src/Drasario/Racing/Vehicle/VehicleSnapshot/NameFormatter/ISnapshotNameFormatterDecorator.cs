/*
 * Base for name formatters that wrap another formatter. AppendFormat writes the decorator's own
 * segment first and then delegates, so the outermost segment comes first. For example, a paints
 * decorator wrapping the default formatter, with separator '_', writes _ then the paint hash, then
 * _ then the UniqueID.
 */
using System.Text;
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public abstract class ISnapshotNameFormatterDecorator : IVehicleSnapshotNameFormatter, IDeletable
    {
        /// <summary>
        /// Start value and multiplier of the subclasses' rolling hashes: each element updates h to
        /// 37 × h plus the element's hash, starting from 13.
        /// </summary>
        protected static readonly int HASHCODE_BASE = 13;
        protected static readonly int HASHCODE_SEED = 37;

        protected IVehicleSnapshotNameFormatter _wrappee;

        protected ISnapshotNameFormatterDecorator(IVehicleSnapshotNameFormatter wrappee)
        {
            _wrappee = wrappee;
        }

        public void AppendFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder)
        {
            AppendOwnFormat(vehicleSaveData, separator, ref nameBuilder);
            if (_wrappee != null)
            {
                _wrappee.AppendFormat(vehicleSaveData, separator, ref nameBuilder);
            }
        }

        /// <summary>
        /// Deletes the whole wrapped chain and then drops the reference, so a second call does
        /// nothing.
        /// </summary>
        public virtual void Delete()
        {
            if (_wrappee != null)
            {
                _wrappee.Delete();
                _wrappee = null;
            }
        }

        public abstract void AppendOwnFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder);
    }
}
