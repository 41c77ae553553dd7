/*
 * Serializable per-probe settings that the probe component edits and the reflection-probe classes
 * read. They cover placement, how the probe texture is produced and bound, influence, box
 * projection, and camera-like capture settings. Default gives a ready starting value, and both
 * registration callbacks clear rendererId, so a freshly registered or unregistered probe has no
 * renderer id.
 */
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct ReflectionProbeData : IGraphicsObject<ReflectionProbeData>
    {
        public float4x4 localToWorldMatrix;
        
        //-------------------------------------------------------------------------
        // Data providing texture
        public ReflectionProbeGenerationMode generationMode;
        public ReflectionProbeRefreshMode refreshMode;
        public ReflectionProbeTimeSlicingMode timeSlicingMode;
        /// <summary>
        /// The Range attribute limits only the Inspector field to 1–3; code can still assign other
        /// values.
        /// </summary>
        [Range(1, 3)]
        public int individualFacesPerFrame;
        public ReflectionProbeBindingMode bindingMode;
        public string customBindingName;
        public Texture customTexture;
        /// <summary>
        /// Runtime-only: NonSerialized keeps it out of saved data, so it is default after loading.
        /// </summary>
        [System.NonSerialized]
        public ReflectionProbeData.AsyncTextureInfo customTextureAsyncInfo;

        //-------------------------------------------------------------------------
        // influence
        [Range(0f, 30000f)]
        public float customIlluminance;
        [Range(0.0f, 360.0f)]
        public float customRotation;
        [Min(0)]
        public float blendDistance;

        //-------------------------------------------------------------------------
        // sampling (reflection vector)

        // box projection control
        public float3 center;
        /// <summary>
        /// Full box extents in local units; ComputeProbeData halves them, and their product is the
        /// probe's sorting importance.
        /// </summary>
        public float3 size ;
        public int layer;

        public bool isParallaxCorrected;
        /// <summary>
        /// Used only when isParallaxCorrected is set; ComputeProbeData multiplies it by the inverse
        /// of localToWorldMatrix to get a world-to-box matrix.
        /// </summary>
        public float4x4 localToBoxProjectionMatrix;

        //------------------------------------------------------
        // runtime parameters / control
        // --- related to GenerationMode
        public ReflectionProbeTextureResolution resolution;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        /// <summary>
        /// Default uses int.MaxValue, which sets bits 0 to 30 and leaves the sign bit clear.
        /// </summary>
        public int cullingMask;
        public int renderingLayerMask;        
        public float farClipPlane;
        public float nearClipPlane;

        // --- Internal ---
        [System.NonSerialized]
        public int rendererId;
        
        /// <summary>
        /// Built fresh on each read, so callers may modify the result; the default box is 10 units
        /// per side, centred on the origin.
        /// </summary>
        public ReflectionProbeData Default => new ReflectionProbeData()
        {
            localToWorldMatrix = float4x4.identity,

            generationMode = ReflectionProbeGenerationMode.Runtime,
            refreshMode = ReflectionProbeRefreshMode.OnStart,
            timeSlicingMode = ReflectionProbeTimeSlicingMode.UseQualitySettings,
            individualFacesPerFrame = 1,
            bindingMode = ReflectionProbeBindingMode.Local,
            customBindingName = "",
            customTexture = null,
            customIlluminance = 1.0f,
            customRotation = 0.0f,
            blendDistance = 0.0f,
            
            center = Vector3.zero,
            size = Vector3.one * 10.0f,
            layer = 0,
            isParallaxCorrected = false,
            localToBoxProjectionMatrix = float4x4.identity,

            resolution = ReflectionProbeTextureResolution.Full,
            clearFlags = CameraClearFlags.Skybox,
            backgroundColor = new Color(0, 0, 0, 0),
            cullingMask = int.MaxValue,
            renderingLayerMask = int.MaxValue,
            farClipPlane = 1000,
            nearClipPlane = 0.3f,
            
            rendererId = -1
        };

        public float4x4 LocalToWorldMatrix { get => this.localToWorldMatrix; set => this.localToWorldMatrix = value; }
        public void OnRegistered() => rendererId = -1;
        public void OnUnregistered() => rendererId = -1;
        /// <summary>
        /// True when either mask is zero, because then no layer can pass both masks.
        /// </summary>
        public bool IsOnlyRenderingSky => this.renderingLayerMask == 0 || this.cullingMask == 0;
        
        /// <summary>
        /// Describes an asynchronously loaded custom cube texture: a hash, its description, the
        /// open file handle, whether to close it, and a byte offset into the file.
        /// </summary>
        public struct AsyncTextureInfo
        {
            public Hash128 hash;
            public TextureCubeBigFileData.Description description;
            public TextureCubeBigFile.FileHandle fileHandle;
            public bool closeFile;
            public long fileOffset;
        }
    }
}
