/*
 * Applies a paint settings object to every instantiated material of a renderer. Base color,
 * metallic and roughness are written directly. The clear coat, flake and tattoo layers are then
 * each applied or switched off through a shader keyword. The clear coat and flake steps finish at
 * once, but the tattoo step first loads its texture through Addressables, so its values can reach
 * the material after Apply has returned. Shader property ids are resolved once into static fields
 * and reused for every material.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core.Catalogs;
using Drasario.GCU3.Graphics;
using Drasario.Graphics;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.Racing.Catalogs
{
    public class GCU3ShaderApplier_VehiclePaint : IPaintShaderApplier
    {
        public static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        public static readonly int MetallicProperty = Shader.PropertyToID("_Metallic");
        public static readonly int RoughnessProperty = Shader.PropertyToID("_Roughness");

        public static readonly int ClearCoatProperty = Shader.PropertyToID("_ClearCoat");
        public static readonly int ClearCoatNormalMapIntensityProperty = Shader.PropertyToID("_ClearCoatNormalMapIntensity");

        public static readonly int FlakesColorProperty = Shader.PropertyToID("_FlakesColor");
        public static readonly int FlakesDensityProperty = Shader.PropertyToID("_FlakesDensity");
        public static readonly int FlakesRoughnessProperty = Shader.PropertyToID("_FlakesRoughness");

        public static readonly int TattooTexProperty = Shader.PropertyToID("_TattooTex");
        public static readonly int TattooMetallicProperty = Shader.PropertyToID("_TattooMetallic");
        public static readonly int TattooRoughnessProperty = Shader.PropertyToID("_TattooRoughness");


        /// <summary>
        /// Only the first entry of paintSettings is read, so the list must hold at least one item.
        /// If that entry is not a GCU3VehiclePaintSettings, the cast gives null and the static
        /// Apply leaves every material unchanged.
        /// </summary>
        protected override void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            GCU3VehiclePaintSettings settings = paintSettings[0] as GCU3VehiclePaintSettings;

            foreach (Material material in renderer.GetInstantiatedMaterials())
            {
                Apply(material, settings);
            }
        }

        /// <summary>
        /// This can be called on a single material without a renderer. A null settings object
        /// leaves the material unchanged rather than resetting it.
        /// </summary>
        public static void Apply(Material material, GCU3VehiclePaintSettings settings)
        {
            if (settings != null)
            {
                material.SetColor(BaseColorProperty, settings.BaseColor);
                material.SetFloat(MetallicProperty, settings.Metallic);
                material.SetFloat(RoughnessProperty, settings.Roughness);

                TryApplyClearCoat(material, settings.ClearCoatSettings);
                TryApplyMetallicFlakes(material, settings.MetallicFlakesSettings);
                // The returned task is not awaited, so the tattoo texture and keyword are set
                // later, when the texture load completes.
                TryApplyTattoo(material, settings.TattooSettings);
            }
        }
        
        private static void TryApplyClearCoat(Material material, GCU3VehicleClearCoatSettings clearCoatSettings)
        {
            // A clear coat value of zero or below counts as off, the same as a missing settings
            // object.
            bool useClearCoat = clearCoatSettings != null && clearCoatSettings.ClearCoat > 0;
            if (useClearCoat)
            {
                material.SetFloat(ClearCoatProperty, clearCoatSettings.ClearCoat);
                material.SetFloat(ClearCoatNormalMapIntensityProperty, clearCoatSettings.NormalMapIntensity);
            }
            else
            {
                // When clear coat is off, its strength is forced to 0, while the normal map
                // intensity keeps whatever value it already had.
                material.SetFloat(ClearCoatProperty,0);
            }

            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_CLEAR_COAT, useClearCoat, material);
        }
        
        private static void TryApplyMetallicFlakes(Material material, GCU3VehicleMetallicFlakesSettings flakesSettings)
        {
            // Flakes count as on only when the density is positive.
            bool useFlakes = flakesSettings != null && flakesSettings.FlakesDensity > 0;
            
            if (useFlakes)
            {
                material.SetColor(FlakesColorProperty, flakesSettings.FlakesColor);
                material.SetFloat(FlakesDensityProperty, flakesSettings.FlakesDensity);
                material.SetFloat(FlakesRoughnessProperty, flakesSettings.FlakesRoughness);
            }
            
            // When flakes are off, their color, density and roughness keep their previous values;
            // only the keyword is turned off.
            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_FLAKES, useFlakes, material);
        }
        
        private static async Task<bool> TryApplyTattoo(Material material, GCU3VehicleTattooSettings tattooSettings)
        {
            bool hasTattoo = tattooSettings != null;
            // The texture stays null when there is no tattoo, so the texture slot below is cleared
            // in that case.
            Texture tattooTexture = null;

            if (hasTattoo)
            {
                tattooTexture = await LoadTextureAsync(tattooSettings.TattooTexReference);
                
                // since the previous task is asynchronous, we need to check if the material still exists.
                if ((material == null) || (material.Equals(null)))
                {
                    return false;
                }
            }
            
            // The texture is written in both cases: the loaded texture when there is a tattoo,
            // null otherwise. It is written only when the shader has the slot.
            if (material.HasProperty(TattooTexProperty))
            {
                material.SetTexture(TattooTexProperty, tattooTexture);
            }

            if (hasTattoo)
            {
                if (material.HasProperty(TattooMetallicProperty))
                {
                    // The boolean TattooMetallic is stored as 1 or 0 in the float property.
                    material.SetFloat(TattooMetallicProperty, tattooSettings.TattooMetallic ? 1 : 0);
                }
                if (material.HasProperty(TattooRoughnessProperty))
                {
                    material.SetFloat(TattooRoughnessProperty, tattooSettings.TattooRoughness);
                }
            }
                
            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_USE_TATTOO, hasTattoo, material);
            
            // The result tells whether a tattoo was requested, not whether it loaded. A failed
            // load still returns true after setting a null texture.
            return hasTattoo;
        }
        
        private static async Task<Texture> LoadTextureAsync(AddressableReference tattooTexReference)
        {
            AsyncOperationHandle<Texture> tattooTexHandle = Addressables.LoadAssetAsync<Texture>(tattooTexReference.RuntimeKey);
            await tattooTexHandle.Task;
            // A load that did not succeed yields null instead of the handle's result.
            Texture result = tattooTexHandle.Status == AsyncOperationStatus.Succeeded ? tattooTexHandle.Result : null;
            // The handle is kept after a successful load, so the texture set on the material
            // stays held by this load; a failed load's handle is released here.
            if (tattooTexHandle.Status != AsyncOperationStatus.Succeeded)
            {
                Addressables.Release(tattooTexHandle);
            }
            
            return result;
        }
    }
}
