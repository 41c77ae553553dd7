/*
 * Writes two paint layers, A and B, each with a color, metallic and roughness value, to every
 * instantiated material of a renderer. The values come from the first settings entry.
 */
using System.Collections.Generic;
using Drasario.Graphics;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Racing.Catalogs
{
    public class GCU3ShaderApplier_VehicleWheel : IPaintShaderApplier
    {
        public static readonly int PaintAColorProperty = Shader.PropertyToID("_PaintAColor");
        public static readonly int PaintAMetallicProperty = Shader.PropertyToID("_PaintAMetallic");
        public static readonly int PaintARoughnessProperty = Shader.PropertyToID("_PaintARoughness");
        public static readonly int PaintBColorProperty = Shader.PropertyToID("_PaintBColor");
        public static readonly int PaintBMetallicProperty = Shader.PropertyToID("_PaintBMetallic");
        public static readonly int PaintBRoughnessProperty = Shader.PropertyToID("_PaintBRoughness");

        protected override void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            // Only the first entry is read, so the list needs at least one item. If that entry is
            // not a GCU3VehicleWheelSettings, no material is changed.
            if (paintSettings[0] is not GCU3VehicleWheelSettings settings)
            {
                return;
            }

            // The six values are read once, before the loop, and every material then receives the
            // same values.
            Color paintAColor = settings.PaintAColor;
            float paintAMetallic = settings.PaintAMetallic;
            float paintARoughness = settings.PaintARoughness;
            
            Color paintBColor = settings.PaintBColor;
            float paintBMetallic = settings.PaintBMetallic;
            float paintBRoughness = settings.PaintBRoughness;
            
            // Unlike the tattoo step in the paint applier, these writes are not guarded by
            // HasProperty checks.
            foreach (Material material in renderer.GetInstantiatedMaterials())
            {
                material.SetColor(PaintAColorProperty, paintAColor);
                material.SetFloat(PaintAMetallicProperty, paintAMetallic);
                material.SetFloat(PaintARoughnessProperty, paintARoughness);
                
                material.SetColor(PaintBColorProperty, paintBColor);
                material.SetFloat(PaintBMetallicProperty, paintBMetallic);
                material.SetFloat(PaintBRoughnessProperty, paintBRoughness);
            }
        }
    }
}
