/*
 * Applies wheel paint to every material on a renderer. When the first paint settings entry is a
 * GCAVehicleWheelSettings, each material returned by GraphicsHelper.GetInstantiatedMaterials
 * receives the color, metallic and roughness of paint slots A and B.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Graphics;

namespace Drasario.GCA.Racing.Catalogs
{
    public class GCAShaderApplier_VehicleWheel : Drasario.Racing.Catalogs.IPaintShaderApplier
    {
        protected override void Apply(MeshRenderer renderer, List<Drasario.Racing.Catalogs.IPaintSettings> paintSettings)
        {
            // Only index 0 is examined. Any other settings type there leaves the materials
            // untouched.
            if (paintSettings[0] is GCAVehicleWheelSettings settings)
            {
                var materials = GraphicsHelper.GetInstantiatedMaterials(renderer);
                foreach (var material in materials)
                {
                    material.SetColor("_PaintAColor", settings.PaintAColor);
                    material.SetFloat("_PaintAMetallic", settings.PaintAMetallic);
                    material.SetFloat("_PaintARoughness", settings.PaintARoughness);
                    
                    material.SetColor("_PaintBColor", settings.PaintBColor);
                    material.SetFloat("_PaintBMetallic", settings.PaintBMetallic);
                    material.SetFloat("_PaintBRoughness", settings.PaintBRoughness);
                }
            }
        }
    }
}
