/*
 * Pushes two vehicle paint layers into material properties: the base layer goes to the plain
 * shader properties and the secondary layer to the ones suffixed with "Secondary". The renderer
 * overload takes the first two paint settings and applies them to each material returned by
 * GraphicsHelper.GetInstantiatedMaterials, while the static overloads can be called directly with
 * one material. The clear-coat keyword is enabled when either layer has clear-coat settings. The
 * wheel overload writes the same colour, metallic and roughness properties from paint A and paint
 * B and leaves clear coat and tattoos untouched.
 */
using System.Collections.Generic;
using Drasario.Core.Graphics;
using Drasario.Graphics;
using Drasario.GCU3.Graphics;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCA.Racing.Catalogs
{
    public class GCAShaderApplier_VehiclePaint : IPaintShaderApplier
    {
        /// <summary>
        /// Needs at least two entries, each a GCAVehiclePaintSettings; fewer throws
        /// ArgumentOutOfRangeException and another settings type throws InvalidCastException.
        /// </summary>
        protected override void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            var baseSettings = (GCAVehiclePaintSettings)paintSettings[0];
            var secondarySettings = (GCAVehiclePaintSettings)paintSettings[1];

            foreach (Material instantiatedMaterial in GraphicsHelper.GetInstantiatedMaterials(renderer))
            {
                Apply(instantiatedMaterial, baseSettings, secondarySettings);
            }
        }

        public static void Apply(Material material, GCAVehiclePaintSettings baseSettings, GCAVehiclePaintSettings secondarySettings)
        {
            if (baseSettings != null)
            {
                material.SetColor("_BaseColor", baseSettings.BaseColor);
                material.SetFloat("_Metallic", baseSettings.Metallic);
                material.SetFloat("_Roughness", baseSettings.Roughness);

                bool hasClearCoat = baseSettings.ClearCoatSettings != null;
                // Written as a 0 or 1 float so the shader value is reset when a layer has no clear
                // coat.
                material.SetFloat("_ClearCoat", (hasClearCoat ? 1f : 0f));
                if (hasClearCoat)
                {
                    material.SetFloat("_ClearCoatNormalMapIntensity",
			            baseSettings.ClearCoatSettings.NormalMapIntensity);
                }

                // Tattoos come only from the base layer; the secondary layer has no tattoo step.
                GCAVehicleTattooSettings.ApplySettings(baseSettings.TattooSettings, material);
            }

            if (secondarySettings != null)
            {
                material.SetColor("_BaseColorSecondary", secondarySettings.BaseColor);
                material.SetFloat("_MetallicSecondary", secondarySettings.Metallic);
                material.SetFloat("_RoughnessSecondary", secondarySettings.Roughness);

                bool hasClearCoat = secondarySettings.ClearCoatSettings != null;
                material.SetFloat("_ClearCoatSecondary", (hasClearCoat ? 1f : 0f));
                if (hasClearCoat)
                {
                    material.SetFloat("_ClearCoatNormalMapIntensitySecondary",
			            secondarySettings.ClearCoatSettings.NormalMapIntensity);
                }
            }

            // A null layer leaves its properties as they were, but the keyword is still
            // recomputed, so two null layers turn clear coat off.
            bool enableClearCoat = baseSettings?.ClearCoatSettings != null || secondarySettings?.ClearCoatSettings != null;
            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_CLEAR_COAT, enableClearCoat, material);
        }
        
        /// <summary>
        /// Paint A is written to the base properties and paint B to the secondary ones, each only
        /// when its settings object is not null.
        /// </summary>
        public static void Apply(Material material, GCAVehicleWheelSettings baseSettings, GCAVehicleWheelSettings secondarySettings)
        {
            if (baseSettings != null)
            {
                material.SetColor("_BaseColor", baseSettings.PaintAColor);
                material.SetFloat("_Metallic", baseSettings.PaintAMetallic);
                material.SetFloat("_Roughness", baseSettings.PaintARoughness);
            }

            if (secondarySettings != null)
            {
                material.SetColor("_BaseColorSecondary", secondarySettings.PaintBColor);
                material.SetFloat("_MetallicSecondary", secondarySettings.PaintBMetallic);
                material.SetFloat("_RoughnessSecondary", secondarySettings.PaintBRoughness);
            }
        }
    }
}
