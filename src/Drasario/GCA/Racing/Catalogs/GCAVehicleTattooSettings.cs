/*
 * Tattoo layer settings for vehicle materials: an addressable texture reference, a metallic switch
 * and a roughness. The static ApplySettings awaits the texture load, then writes the texture,
 * metallic and roughness and enables the tattoo shader keyword. With null settings it clears the
 * texture and disables the keyword instead. Each settings object keeps the handle of its latest
 * texture load.
 */
using Drasario.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Drasario.GCU3.Graphics;
using Drasario.GCU3;
using Drasario.Graphics;
using Drasario.Core.Catalogs;
using Drasario.Common;

namespace Drasario.GCA.Racing.Catalogs
{
    public sealed class GCAVehicleTattooSettings
    {
        [DtdSerializeField]
        private AddressableReference _tattooTexReference = AddressableReference.Default;
        [DtdSerializeField]
        private bool _tattooMetallic;
        [DtdSerializeField, Range(0.01f, 1f)]
        private float _tattooRoughness = 0.5f;

        /// <summary>
        /// This holds the default, invalid handle until the first load completes, so the first load
        /// has nothing to release.
        /// </summary>
        private AsyncOperationHandle<Texture> _tattooTexHandle;
        
        public static async Task<bool> ApplySettings(GCAVehicleTattooSettings tattooSettings, Material material)
        {
           Texture tattooTex = null;

            // For non-null settings the result is true only if the material still exists after the
            // await. Otherwise it is false, even if the texture loaded.
            if (tattooSettings != null)
            {
                tattooTex = await tattooSettings.LoadTextureAsync();
                
                // This is checked after the await because the material can be destroyed while the
                // load is pending. Unity's null comparison reports destroyed objects as null.
                if (material == null || material.Equals(null))
                    return false;
                
                tattooSettings.ApplyTattooTex(material, tattooTex);
                return true;
            }
            

            // With no settings the tattoo is cleared: the texture is unset where the property
            // exists, the keyword is turned off, and false is returned.
            if(material.HasProperty("_TattooTex"))
                material.SetTexture("_TattooTex", null);
            
            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_USE_TATTOO, false, material);
            
            return false;
        }
        
        private async Task<Texture> LoadTextureAsync()
        {
            // The latest handle is kept so the returned texture stays loaded; the previous one is
            // released once the new load has completed.
            AsyncOperationHandle<Texture> tattooTexHandle = Addressables.LoadAssetAsync<Texture>(_tattooTexReference.RuntimeKey);
            await tattooTexHandle.Task;
            // A failed load yields null. ApplyTattooTex then logs a warning but still writes the
            // null texture and enables the keyword.
            Texture tattooTex = tattooTexHandle.Status == AsyncOperationStatus.Succeeded ? tattooTexHandle.Result : null;
            if (_tattooTexHandle.IsValid())
                Addressables.Release(_tattooTexHandle);
            _tattooTexHandle = tattooTexHandle;
            
            return tattooTex;
        }

        private void ApplyTattooTex(Material material, Texture tattooTex)
        {
            if (tattooTex == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Vehicle>("Applying called with no texture, there may be an issue with addressables or settings !");
            }
            
            // Each property is written only if the material's shader declares it, so shaders
            // lacking some of them are still handled.
            if(material.HasProperty("_TattooTex"))
                material.SetTexture("_TattooTex", tattooTex);
            
            if(material.HasProperty("_TattooMetallic"))
                material.SetFloat("_TattooMetallic", _tattooMetallic ? 1f : 0f);
            
            if(material.HasProperty("_TattooRoughness"))
                material.SetFloat("_TattooRoughness", _tattooRoughness);

            GraphicsHelper.SetKeyword(GCU3VehicleShaderHelper.KEYWORD_USE_TATTOO, true, material);
        }
    }
}
