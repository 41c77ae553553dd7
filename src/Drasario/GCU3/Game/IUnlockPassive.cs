/*
 * Base for unlock passives. Each one holds a serialized localized title, a description and a list
 * of replacement keys, and reports PassiveType.Unlock. Deciding whether a given object is unlocked
 * is left to subclasses.
 */
using System.Collections.Generic;
using Drasario.Core.Localization;
using Drasario.GCU3.Localization;
using Drasario.Serialization;

namespace Drasario.GCU3.Game
{
    public abstract class IUnlockPassive : IPassive
    {
        [DtdSerializeField] private LocalizedString _titleLocalizedString   = new LocalizedString();
        [DtdSerializeField] private LocalizedString _descriptionLocalizedString = new LocalizedString();
        [DtdSerializeField] private List<ReplacementStringKeyValue>   _replacementStringKeyValue      = new List<ReplacementStringKeyValue>();
        
        /// <summary>
        /// The subclasses shown check the target's runtime type and return false for any type they
        /// don't handle.
        /// </summary>
        public abstract bool IsUnlocked(object objectTargeted);

        public string GetTypeName()
        {
            // Gives the runtime subclass name, not IUnlockPassive.
            return GetType().Name;
        }

        public PassiveType GetPassiveType()
        {
            return PassiveType.Unlock;
        }
        
        public LocalizedString GetLocalizedTitle()
        {
            return _titleLocalizedString;
        }

        public LocalizedString GetLocalizedDescription()
        {
            return _descriptionLocalizedString;
        }
        
        public List<ReplacementStringKeyValue> GetReplacementStringKeys()
        {
            return _replacementStringKeyValue;
        }
    }
}
