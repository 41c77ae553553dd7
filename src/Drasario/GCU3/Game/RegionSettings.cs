/*
 * A region asset holding a unique id, a localized name, an addressable image reference and a list
 * of vehicle nationality ids. ContainsNationalityOfId lets callers test region membership by
 * nationality.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Localization;
using Drasario.Racing.Catalogs;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public sealed class RegionSettings : ScriptableObject, IUnique
    {
        #region Fields
        /// <summary>
        /// The id stays NeedsRegistration until a value is serialized into the asset.
        /// </summary>
        [SerializeField] private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [SerializeField] private LocalizedString _localizedName = default;
        [SerializeField] private AddressableReference _regionImageRef = AddressableReference.Default;
        /// <summary>
        /// The entries are meant to be VehicleNationality ids, as the UniqueIdLinker attribute
        /// declares.
        /// </summary>
        [SerializeField, UniqueIdLinker(typeof(VehicleNationality))] private List<UniqueId> _nationalities = default;
        #endregion

        #region Properties
        public UniqueId UniqueId => _uniqueId;
        public LocalizedString LocalizedName => _localizedName;
        public AddressableReference RegionImageRef => _regionImageRef;
        /// <summary>
        /// Returns the serialized list itself behind a read-only interface.
        /// </summary>
        public IReadOnlyList<UniqueId> Nationalities => _nationalities;
        #endregion

        #region Methods
        /// <summary>
        /// Linear scan using UniqueId equality that stops at the first match. An empty list returns
        /// false.
        /// </summary>
        public bool ContainsNationalityOfId(UniqueId nationalityUId)
        {
            foreach (var id in _nationalities)
            {
                if (id == nationalityUId)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
