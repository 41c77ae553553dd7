/*
 * Lists paintable material names and applies paint settings to a material passed by reference.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public interface ILegacyPaintSettings
    {
        string[] GetPaintableMaterialNames();

        void ApplySettings(ref Material material);
    }
}
