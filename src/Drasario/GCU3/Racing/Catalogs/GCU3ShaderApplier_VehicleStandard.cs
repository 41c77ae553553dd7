/*
 * Sets one color from GCU3VehicleStandardSettings on every instantiated material of a renderer.
 */
using System.Collections.Generic;
using Drasario.GCU3.Graphics;
using Drasario.Graphics;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Racing.Catalogs
{
    public class GCU3ShaderApplier_VehicleStandard : IPaintShaderApplier
    {
        public static readonly int ColorProperty = Shader.PropertyToID("_Color");

        protected override void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            // Only the first settings entry is read. Any other settings type makes the call do
            // nothing.
            if (paintSettings[0] is not GCU3VehicleStandardSettings settings)
            {
                return;
            }

            Color color = settings.Color;
            foreach (Material material in renderer.GetInstantiatedMaterials())
            {
                material.SetColor(ColorProperty, color); 
            }
        }
    }
}
