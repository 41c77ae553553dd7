/*
 * Asset that holds the localized strings for item pages: one page title and one label for each
 * item state (locked, equipped, unlocked and docked). Each string is exposed through a read-only
 * getter, and the asset is identified by a unique id.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Localization
{
    [UseVisualElements]
    public sealed class ItemLocalizationBank : ScriptableObject, IUnique
    {
        /// <summary>
        /// A new asset starts with the NeedsRegistration value until another id is serialized into
        /// this field.
        /// </summary>
        [SerializeField] UniqueId _uniqueId = UniqueId.NeedsRegistration;

        public UniqueId UniqueId => _uniqueId;

        [Header("Page Titles")]
        [SerializeField] LocalizedString _partPageTitle;
        [Header("Item Localized Strings")]
        [SerializeField] LocalizedString _lockedItemLocalizedString;
        [SerializeField] LocalizedString _equippedItemLocalizedString;
        [SerializeField] LocalizedString _unlockedItemLocalizedString;
        [SerializeField] LocalizedString _dockedItemLocalizedString;
        #region Getters
        public LocalizedString PartPageTitle => _partPageTitle;
        public LocalizedString LockedItemLocalizedString => _lockedItemLocalizedString;
        public LocalizedString EquippedItemLocalizedString => _equippedItemLocalizedString;
        public LocalizedString UnlockedItemLocalizedString => _unlockedItemLocalizedString;
        public LocalizedString DockedItemLocalizedString => _dockedItemLocalizedString;

        #endregion Getters
    }
}
