/*
 * Holds a help bar element id paired with a menu context type, both set at construction and
 * exposed read-only; Delete releases only the type reference and keeps the id.
 */
using System;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.GCU3.UI
{
    public class HelpBarHighlightInfos : IDeletable
    {
        private Type _menuContextType;
        private UniqueId _helpBarElementUniqueId = UniqueId.Invalid;

        public UniqueId HelpBarElementUniqueId => _helpBarElementUniqueId;
        public Type MenuContextType => _menuContextType;

        public HelpBarHighlightInfos(in UniqueId helpBarElementUniqueId, in Type menuContextType)
        {
            // Nothing is validated; a null type is stored as given.
            _helpBarElementUniqueId = helpBarElementUniqueId;
            _menuContextType = menuContextType;
        }

        /// <summary>
        /// Delete an instance. Nullify the referenced menu context type.
        /// </summary>
        public void Delete()
        {
            _menuContextType = null;
        }
    }
}
