/*
 * Holds the settings for one decal: a transform, box size and offset, border and facing fade
 * controls and a render queue. It also holds a mesh id, a material and a texture-loading field
 * that are used only at runtime and are not serialized by Unity. Default builds a fresh set of
 * starting values, and OnUnregistered puts those runtime fields back to the same values.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct DecalData : IGraphicsObject<DecalData>
    {
        public float4x4 localToWorldMatrix;
        
        public float3 size;
        public float3 offset;
        
        public bool fadeBorders;
        [Range(1f, 64f)]
        public float fadeBordersPower;
        public bool fadeNotFacing;
        [Range(1f, 64f)]
        public float fadeNotFacingPower;
        [Range(-1f, 1f)]
        public float fadeNotFacingOffset;
        
        [System.NonSerialized] public DecalMaterialData materialData;
        
        [Min(0)]
        public int renderQueue;
        
        [System.NonSerialized] public int meshId;
        
        [System.NonSerialized] public DrasarioDecalMaterial material;
        [System.NonSerialized] public uint loadingTextures;

        /// <summary>
        /// Default is an instance property, so it needs a value to call it on, but it ignores that
        /// value and returns new settings; meshId -1 means no mesh is assigned.
        /// </summary>
        public DecalData Default => new DecalData()
        {
            localToWorldMatrix = float4x4.identity,
            
            size = Vector3.one,  
            offset = Vector3.forward * 0.5f,  
            
            fadeBorders = true,
            fadeBordersPower = 2,
            fadeNotFacing = false,
            fadeNotFacingPower = 8,
            fadeNotFacingOffset = 0f,
            materialData = DecalMaterialData.Default,
            renderQueue = (int)RenderQueue.Geometry,
            meshId = -1,
            material = null,
            loadingTextures = 0
        };
        
        public float4x4 LocalToWorldMatrix { get => localToWorldMatrix; set => localToWorldMatrix = value; }

        public void OnRegistered()
        {
        }

        /// <summary>
        /// Only the three runtime fields go back to their Default values; materialData and the
        /// serialized settings keep their current values.
        /// </summary>
        public void OnUnregistered()
        {
            meshId = -1;
            material = null;
            loadingTextures = 0;
        }
    }
}
