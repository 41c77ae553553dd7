using Drasario.Core.Catalogs;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Define the Graphic element defining vehicle visual in a race and the garage
    /// </summary>
    public class VehicleGraphics
    {
        /// <summary>
        /// Default references until set in data.
        /// </summary>
        [DtdSerializeField]
        private AddressableReference _hierarchyAddressableReference = AddressableReference.Default;

        [DtdSerializeField]
        private AddressableReference _shadowAddressableReference = AddressableReference.Default;

        [DtdSerializeField]
        private AddressableReference _occlusionAddressableReference = AddressableReference.Default;

        /// <summary>
        /// Get name of Hierachy prefab (car body without wheels)
        /// </summary>
        public AddressableReference HierarchyAddressableReference => _hierarchyAddressableReference;

        /// <summary>
        /// Get name of shadow prefab (car shadow)
        /// </summary>
        public AddressableReference ShadowAddressableReference => _shadowAddressableReference;

        /// <summary>
        /// Get name of occlusion prefab (xray collider to see player car)
        /// </summary>
        public AddressableReference OcclusionAddressableReference => _occlusionAddressableReference;
    }
}
