/*
 * Inspector-serialized description of one currency, exposed read-only: a registration id, an
 * editor label, a localized display name, an icon, two display colors, and a resource flag.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using Common;
    using Core;
    using Core.Localization;
    using UnityEngine;

    [Serializable]
    public sealed class CurrencyType : IUnique
    {
        public UniqueId UniqueId => _uniqueId;
        /// <summary>
        /// Returns the editor-facing name, not the localized one.
        /// </summary>
        public string Label => _editionName;
        public LocalizedString Name => _name;
        public Sprite Icon => _icon;
        public Color EnoughColor => _enoughColor;
        public Color NotEnoughColor => _notEnoughColor;
        public bool IsResource => _isResource;

        /// <summary>
        /// Stays NeedsRegistration until an id is assigned.
        /// </summary>
        [SerializeField] private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [SerializeField] private string _editionName = string.Empty;
        [SerializeField] private LocalizedString _name = new ();
        [SerializeField] private Sprite _icon;
        [SerializeField] private Color _enoughColor = Color.white;
        [SerializeField] private Color _notEnoughColor = Color.red;
        [SerializeField] private bool _isResource;
    }
}
