/*
 * A named paint entry carrying optional IPaintSettings; ToString appends ==NO SETTINGS== to the
 * name when no settings are set, which marks empty entries in listings.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePaintsDescription : IDescription
    {
        [DtdSerializeField]
        private string _name = "Unnamed";

        [DtdSerializeField, OptionalModule(true, true)]
        private IPaintSettings _paintSettings;

        public IPaintSettings PaintSettings => _paintSettings;

        public override string ToString()
        {
            return _name + (_paintSettings != null ? "" : "==NO SETTINGS==");
        }
    }
}
