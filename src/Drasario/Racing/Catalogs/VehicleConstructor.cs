using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Manufacturer entry referenced by VehicleGameplay through its unique id.
    /// </summary>
    public class VehicleConstructor : IUnique
    {
        /// <summary>
        /// Stays NeedsRegistration until a real id is assigned.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string _name = "Unnamed";
        [DtdSerializeField]
        private AddressableReference _iconAssetRef = AddressableReference.Default;

        /// <summary>
        /// Gets a read-only unique Id that can be used to access this constructor.
        /// </summary>
        public UniqueId UniqueId => _uniqueId;

        /// <summary>
        /// Get this constructor's name
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Get this constructor's Icon Addressable
        /// </summary>
        public AddressableReference IconAssetRef => _iconAssetRef;

        /// <summary>
        /// Converts this registered constructor into its name string representation.
        /// </summary>
        public override string ToString()
        {
            // Used when formatting log messages and lists, so the name rather than the id shows.
            return _name;
        }
    }
}
