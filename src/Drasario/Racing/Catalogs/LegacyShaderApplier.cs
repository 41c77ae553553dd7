/*
 * Paints a renderer's instanced materials using the first entry of a settings list, which must be
 * an ILegacyPaintSettings. Apply first checks that at least one material name contains one of the
 * settings' paintable name fragments, or that the settings list no fragments. It then runs the
 * settings' ApplySettings on every material of the renderer, not only the matching ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class LegacyShaderApplier : IPaintShaderApplier
    {
        protected override void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            // Only index 0 is read; an empty list or a non-legacy entry throws here.
            ILegacyPaintSettings legacyPaintSettings = (ILegacyPaintSettings)paintSettings[0];

            if (ContainsPaintableMaterial(legacyPaintSettings, renderer))
            {
                var materials = Drasario.Graphics.GraphicsHelper.GetInstantiatedMaterials(renderer);
                for (int i = 0; i < materials.Length; i++)
                {
                    legacyPaintSettings.ApplySettings(ref materials[i]);
                }
            }
        }
        
        private bool ContainsPaintableMaterial(ILegacyPaintSettings legacyPaintSettings, MeshRenderer renderer)
        {
            string[] names = legacyPaintSettings.GetPaintableMaterialNames();
            // An empty name list means any renderer counts as paintable.
            if (names.Length == 0)
            {
                return true;
            }

            var materials = Drasario.Graphics.GraphicsHelper.GetInstantiatedMaterials(renderer);
            foreach (Material material in materials)
            {
                // A null material ends the check at once and reports the renderer as not
                // paintable.
                if(material == null)
                {
                    Common.Logger.LogError(nameof(IPaintSettings), "A shared material is here but null. This means an issue occured when merging the actor ! Renderer : " + renderer.name);
                    return false;
                }
                foreach (string name in names)
                {
                    // This is a substring match: a material named Car_os_Door matches the fragment
                    // Car_os_.
                    if (material.name.Contains(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
