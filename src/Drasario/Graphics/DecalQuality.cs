/*
 * Holds the decal quality settings asset: an on/off switch, a culling ratio, a cap on streaming
 * queries, per-channel atlas settings and references to two compute shaders and the decal shader.
 * The per-channel array is indexed by DecalMaterialData.ChannelType, so it must keep one entry per
 * channel in that order.
 */
using UnityEngine;
using Drasario.Streaming;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
  [CreateAssetMenu(fileName = "DecalQuality", menuName = "Drasario/Graphics/SRP/Quality/DecalQuality", order = 0)]
  public class DecalQuality : Drasario.Common.Quality.Quality
  {
    [System.Serializable]
    public struct DecalChannelSettings
    {
      /// <summary>
      /// Width of the square atlas; the texture registry uses the larger of this and resolution,
      /// and divides it by resolution to get the split, e.g. 4096 / 512 = 8.
      /// </summary>
      public int            atlasResolution;
      /// <summary>
      /// The texture registry clamps this further, to the mip count left after stripping and to at
      /// least 1.
      /// </summary>
      [Range(1, 32)]
      public int            atlasDepth;
      public int            resolution;
      public GraphicsFormat format;
    }

    public bool               Enabled => _enabled;

    public float              CullingRatio => _cullingRatio;
    public ComputeShader      RadixSortShader => _radixSortShader;
    public ComputeShader      DecalManagerShader => _decalManagerShader;
    public Shader             DecalShader => _decalShader;
    public uint               MaximumStreamingQueriesCount => _maximumStreamingQueriesCount;
    public DecalChannelSettings[]   ChannelSettings => _channelSettings;

    [SerializeField]
    private bool                    _enabled = true;

    [SerializeField, Range(0, 1)]
    private float                   _cullingRatio = 0.05f;
    /// <summary>
    /// Passed to the streaming uploader as its query capacity.
    /// </summary>
    [SerializeField, Min(0)]
    private uint                    _maximumStreamingQueriesCount = 16;

    [SerializeField]
    private DecalChannelSettings[]  _channelSettings = new DecalChannelSettings[(int)DecalMaterialData.ChannelType.Count]
    {
      new DecalChannelSettings() { atlasResolution = 4096, atlasDepth = 4, resolution = 512, format = GraphicsFormat.R_BC4_UNorm },      // opacity
      new DecalChannelSettings() { atlasResolution = 4096, atlasDepth = 4, resolution = 512, format = GraphicsFormat.RGBA_BC7_SRGB },    // base color
      new DecalChannelSettings() { atlasResolution = 128,  atlasDepth = 4, resolution = 16,  format = GraphicsFormat.RGBA_BC7_UNorm },   // mrao
      new DecalChannelSettings() { atlasResolution = 4096, atlasDepth = 4, resolution = 512, format = GraphicsFormat.RG_BC5_UNorm }       // normal
    };
    [SerializeField]
    private ComputeShader           _radixSortShader;
    [SerializeField]
    private ComputeShader           _decalManagerShader;
    [SerializeField]
    private Shader                  _decalShader;
  }
}
