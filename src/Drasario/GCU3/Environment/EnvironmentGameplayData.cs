/*
 * Serializable, inspector-edited description of one environment: a name, a unique id, a localized
 * name, an addressable reference to a background sprite and a menu priority, all exposed
 * read-only. It implements IUnique and is stored in the list held by
 * EnvironmentGameplayDataSettings.
 */
using System;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Environment
{
    [Serializable]
    public class EnvironmentGameplayData : IUnique
    {
        [SerializeField]
        private string _name = String.Empty;
        /// <summary>
        /// Starts as UniqueId.NeedsRegistration until a real id is assigned to the entry.
        /// </summary>
        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [SerializeField]
        private LocalizedString _localizedName = new();
        [SerializeField]
        private AddressableReference _backgroundSpriteReference = AddressableReference.Default;

        [SerializeField]
        private int _priorityInMenus = 0;
        
        public string Name => _name;
        public UniqueId UniqueId => _uniqueId;
        public LocalizedString LocalizedName => _localizedName;
        public AddressableReference BackgroundSpriteReference => _backgroundSpriteReference;
        public int PriorityInMenus => _priorityInMenus;
    }
}
