/*
 * Holds the reflection probe quality settings as an editable asset and exposes them through
 * read-only properties. Most properties return their serialized field unchanged. AtlasDepth and
 * AtlasMaximumNodeCount are derived from the atlas resolution, split and slot resolution, and the
 * faces-per-frame counts are clamped. The reflection probes manager reads Enabled to decide
 * whether it creates a renderer and binds real or empty probe data. It compares
 * AtlasMaximumNodeCount with its rendered-probe list and rebuilds when they differ, and it reads
 * DisableRuntime while ranking probes.
 */
using Drasario.Common.Quality;
using System;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// The menu path groups this asset with the other SRP quality assets, and new assets take the
    /// class name as their file name.
    /// </summary>
    [CreateAssetMenu(fileName = nameof(ReflectionProbesQuality), menuName = "Drasario/Graphics/SRP/Quality/" + nameof(ReflectionProbesQuality))]
    public class ReflectionProbesQuality : Common.Quality.Quality
    {
        /// <summary>
        /// One mode is chosen separately for global, on-start and every-frame probes by the three
        /// time slicing fields below, each paired with its own faces-per-frame count.
        /// </summary>
        public enum TimeSlicingMode
        {
            None,
            DispatchConvolution,
            IndividualFaces,
        }

        /// <summary>
        /// When false, the manager creates no renderer and binds an empty buffer, a zero count and
        /// an empty atlas each frame. Turning it off while a renderer exists makes the manager
        /// recreate itself without one.
        /// </summary>
        [SerializeField]
        private bool _enabled = true;

        [SerializeField]
        private ReflectionProbeTextureFormat _format = ReflectionProbeTextureFormat.HDR_32bits;
              
        /// <summary>
        /// Divided by the atlas split to give one slot's side before the slot resolution is
        /// applied, so 4096 with split 4 gives 1024.
        /// </summary>
        [SerializeField]
        private int _atlasResolution = 4096;

        /// <summary>
        /// The atlas is split into this many cells per side; split 32 on a 4096 atlas leaves
        /// 128-texel cells.
        /// </summary>
        [SerializeField]
        [Range(1, 32)]
        private int _atlasSplit = 4;

        [SerializeField]
        private Framegraph _framegraph;

        [SerializeField]
        private ReflectionProbesAtlas.SlotResolution _atlasSlotResolution = ReflectionProbesAtlas.SlotResolution.Full;

        /// <summary>
        /// Min(0) only limits values entered in the inspector; the property returns the stored
        /// value as is.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _maximumStreamingQueries = 2;

        [SerializeField]
        [Min(0)]
        private int _maximumRenderPerFrame = 2;

        [SerializeField]
        [Min(0)]
        private int _maximumOnStartRenderPerFrame = 1;

        [SerializeField]
        [Min(0)]
        private int _maximumUploadPerFrame = 1;

        /// <summary>
        /// Range limits inspector edits to 1 through 8; BouncesCount returns the field without
        /// clamping.
        /// </summary>
        [SerializeField]
        [Range(1, 8)]
        private int _bouncesCount = 2;

        [SerializeField]
        private TimeSlicingMode _timeSlicingGlobal = TimeSlicingMode.IndividualFaces;

        [SerializeField]
        [Range(1, 3)]
        private int _individualFacesPerFrameGlobal = 1;

        [SerializeField]
        private TimeSlicingMode _timeSlicingOnStart = TimeSlicingMode.IndividualFaces;

        [SerializeField]
        [Range(1, 3)]
        private int _individualFacesPerFrameOnStart = 1;

        [SerializeField]
        private TimeSlicingMode _timeSlicingEveryFrame = TimeSlicingMode.DispatchConvolution;

        [SerializeField]
        [Range(1, 3)]
        private int _individualFacesPerFrameEveryFrame = 1;

        [SerializeField]
        private bool _usePrefilter = true;

        /// <summary>
        /// The prefiltered defaults halve at each step from full to quarter, giving 32, 16 and 8.
        /// </summary>
        [SerializeField]
        private int _prefilteredSampleCountFull = 32;

        [SerializeField]
        private int _prefilteredSampleCountHalf = 16;

        [SerializeField]
        private int _prefilteredSampleCountQuarter = 8;

        /// <summary>
        /// The base defaults also halve at each step, and each is eight times the matching
        /// prefiltered default, since 256 / 32 = 8.
        /// </summary>
        [SerializeField]
        private int _baseSampleCountFull = 256;

        [SerializeField]
        private int _baseSampleCountHalf = 128;

        [SerializeField]
        private int _baseSampleCountQuarter = 64;

        /// <summary>
        /// When set, runtime non-global probes are excluded from ranking in play mode.
        /// </summary>
        [SerializeField]
        private bool _disableRuntime = false;

        /// <summary>
        /// Read again by the manager on every quality change, so toggling this at runtime takes
        /// effect through OnQualityChanged.
        /// </summary>
        public bool Enabled => _enabled;
        public Framegraph Framegraph => _framegraph;
        public ReflectionProbeTextureFormat Format => _format;
        public int AtlasResolution => _atlasResolution;
        public ReflectionProbesAtlas.SlotResolution AtlasSlotResolution => _atlasSlotResolution;
        public int AtlasSplit => _atlasSplit;
        /// <summary>
        /// Mip levels of one slot's cubemap above a 128 texture size, clamped to 0..2, plus one.
        /// Example: 4096 / 4 = 1024 gives 11 - 8 = 3, clamped to 2, so depth is 3 if the slot
        /// resolution keeps 1024.
        /// </summary>
        public int AtlasDepth => Mathf.Clamp( TextureHelper.GetTextureMipmapsCount( ReflectionProbesAtlas.GetCubemapResolution( _atlasResolution / _atlasSplit, _atlasSlotResolution) ) - TextureHelper.GetTextureMipmapsCount( 128 ), 0, 2) + 1;
        /// <summary>
        /// Each depth level splits a node into four. Example: split 4 with depth 3 gives 4 * 4 * 4
        /// * 4 = 256 nodes. The manager sizes its rendered-probe list from this value.
        /// </summary>
        public int AtlasMaximumNodeCount => _atlasSplit * _atlasSplit * ( int )Mathf.Pow(2, AtlasDepth - 1) * ( int )Mathf.Pow(2, AtlasDepth - 1);
        public int MaximumStreamingQueries => _maximumStreamingQueries;
        public int MaximumRenderPerFrame => _maximumRenderPerFrame;
        public int MaximumOnStartRenderPerFrame => _maximumOnStartRenderPerFrame;
        public int MaximumUploadPerFrame => _maximumUploadPerFrame;
        public int BouncesCount => _bouncesCount;
        public TimeSlicingMode TimeSlicingGlobal => _timeSlicingGlobal;
        /// <summary>
        /// Clamped, since the inspector range can exceed the cubemap face count.
        /// </summary>
        public int IndividualFacesPerFrameGlobal => Mathf.Clamp( _individualFacesPerFrameGlobal, 1, ReflectionProbesAtlas.CubemapFaceCount );
        public TimeSlicingMode TimeSlicingOnStart => _timeSlicingOnStart;
        public int IndividualFacesPerFrameOnStart => Mathf.Clamp( _individualFacesPerFrameOnStart, 1, ReflectionProbesAtlas.CubemapFaceCount );
        public TimeSlicingMode TimeSlicingEveryFrame => _timeSlicingEveryFrame;
        public int IndividualFacesPerFrameEveryFrame => Mathf.Clamp( _individualFacesPerFrameEveryFrame, 1, ReflectionProbesAtlas.CubemapFaceCount);
        public bool UsePrefilter => _usePrefilter;
        public int PrefilteredSampleCountFull => _prefilteredSampleCountFull;
        public int PrefilteredSampleCountHalf => _prefilteredSampleCountHalf;
        public int PrefilteredSampleCountQuarter => _prefilteredSampleCountQuarter;
        public int BaseSampleCountFull => _baseSampleCountFull;
        public int BaseSampleCountHalf => _baseSampleCountHalf;
        public int BaseSampleCountQuarter => _baseSampleCountQuarter;
        public bool DisableRuntime => _disableRuntime;
    }
}
