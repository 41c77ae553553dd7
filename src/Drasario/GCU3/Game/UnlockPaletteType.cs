/*
 * Unlock passive that unlocks the palette types listed in its serialized list.
 */
using Drasario.Common;
using Drasario.Core;
using static Drasario.GCU3.Catalogs.TypedPalettes;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle;
using Drasario.Serialization;
using System.Collections.Generic;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class UnlockPaletteType : IUnlockPassive
    {
        [DtdSerializeField] private List<PaletteType> _paletteTypeList = new();

        /// <summary>
        /// Returns true only when the target is a PaletteType contained in the list. Any other
        /// target, including null, gives false.
        /// </summary>
        public override bool IsUnlocked(object objectTargeted)
        {
            if (objectTargeted is PaletteType paletteType)
            {
                if (_paletteTypeList.Contains(paletteType))
                    return true;
            }
            else
                return false;
            
            return false;
        }
    }
}
