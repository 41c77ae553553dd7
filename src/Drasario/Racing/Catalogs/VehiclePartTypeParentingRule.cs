/*
 * One parenting rule pairing a parent hotspot name with a bundle root transform name. Both are
 * empty by default, and VehiclePartTypeParenting treats that as overridable.
 */
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeParentingRule
    {
        // Descriptions used for parenting(Hotspot linked to Bundle)
        [DtdSerializeField] 
        private string _parentHotspotName = string.Empty;

        [DtdSerializeField] 
        private string _bundleRootTransformName = string.Empty;

        public string ParentHotspotName => _parentHotspotName;
        public string BundleRootTransformName => _bundleRootTransformName;
    }
}
