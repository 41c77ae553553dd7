/*
 * A named paint zone with a unique id, an optional localized name and the id of the
 * IPaintShaderApplier that paints it. VehiclePaintsConfigurationDescription resolves that id to an
 * applier and gives the zone a slot among the zones sharing it. ToString returns the plain name.
 */
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;
using Drasario.Common;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePaintZone : IUnique
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        
        [DtdSerializeField]
        private string _name = "Unnamed";

        [DtdSerializeField, OptionalModule(true, false)]
        private LocalizedString _localizedName;

        [DtdSerializeField, UniqueIdLinkerAttribute(typeof(IPaintShaderApplier))] 
        private UniqueId _shaderApplierUniqueId = UniqueId.Invalid;

        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public LocalizedString LocalizedName => _localizedName;
        public UniqueId ShaderApplierUniqueId => _shaderApplierUniqueId;

        public override string ToString()
        {
            return _name;
        }
    }
}
