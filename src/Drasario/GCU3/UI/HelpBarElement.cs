/*
 * Describes one help bar entry as serialized data: a unique id, a name, a localized title, an
 * input action reference and the side of the bar it sits on. HelpBarSettings holds the list of
 * these entries. HelpBarPanel looks entries up by id and splits them into left and right groups by
 * Position.
 */
using System;
using Drasario.Core;
using Drasario.Core.Localization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class HelpBarElement : IUnique
    {
        /// <summary>
        /// Each element's value decides which of HelpBarPanel's two button containers shows it.
        /// </summary>
        public enum ElementPosition
        {
            Left,
            Right
        }

        // =============================== Properties ================================

        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public LocalizedString TitleLocalizedString => _titleLocalizedString;
        public InputActionReference ActionReference => _actionReference;
        public ElementPosition Position => _position;

        // =============================== Methods ===================================

        public override string ToString()
        {
            // Returns only the name, so lists and logs show the element by its Name.
            return _name;
        }

        // =============================== Fields ====================================

        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [SerializeField]
        private string _name = string.Empty;
        [SerializeField]
        private LocalizedString _titleLocalizedString = new LocalizedString();
        [SerializeField]
        private InputActionReference _actionReference;
        [SerializeField]
        private ElementPosition _position;
    }
}
