/*
 * Describes a decal's surface as four texture channels (opacity, base color, MRAO, normal map),
 * each with its own tiling, offset and, once registered, an atlas slot, plus a blend opacity for
 * the last three. GetChannel maps an integer index to one channel by reference, so loops up to
 * ChannelType.Count can edit fields in place. IsStreamed uses it to check whether any channel
 * refers to a streamed texture.
 */
using System;
using UnityEngine;
using Drasario.Streaming;
using Drasario.Serialization;
using Unity.Mathematics;

namespace Drasario.Graphics
{
  [Serializable]
  public struct DecalMaterialData
  {
    public enum ChannelType
    {
      Opacity,
      BaseColor,
      MRAO,
      NormalMap,
      Count
    }

    [Serializable]
    public struct Channel
    {
      public Texture2D          texture;
      [NonSerialized]
      public DecalTextures.AsyncTextureInfo    asyncTextureInfo;
      public float2             tiling;
      public float2             offset;

      [NonSerialized]
      public int                slotId;

      /// <summary>
      /// A slotId of -1 means no atlas slot is held, the same value the texture registry returns on
      /// failure; tiling starts at one and offset at zero.
      /// </summary>
      public static Channel     Default => new Channel() { tiling = Vector2.one, asyncTextureInfo = DecalTextures.AsyncTextureInfo.Default, slotId = -1 };
    }

    public static DecalMaterialData    Default => new DecalMaterialData()
    {
      opacity           = Channel.          Default,
      baseColor         = Channel.          Default,
      baseColorOpacity  = 1,
      mrao              = Channel.          Default,
      mraoOpacity       = 1,
      normal            = Channel.          Default,
      normalOpacity     = 1,
    };

    /// <summary>
    /// Ids 0 to 2 pick opacity, base color and MRAO; any other id, including Count or a negative
    /// value, falls through to the normal channel.
    /// </summary>
    public static ref Channel  GetChannel(ref DecalMaterialData data, int channelId)
    {
      switch ((ChannelType)channelId)
      {
        case ChannelType.Opacity:    return ref data.opacity;
        case ChannelType.BaseColor:  return ref data.baseColor;
        case ChannelType.MRAO:       return ref data.mrao;
        default:                     return ref data.normal;
      }
    }

    /// <summary>
    /// Copies only tiling, offset and opacity values; textures, streaming info and slot ids stay as
    /// they were, so this instance keeps its own registrations.
    /// </summary>
    public void           CopyValuesFrom(ref DecalMaterialData data)
    {
      opacity.tiling    = data.opacity.tiling;
      opacity.offset    = data.opacity.offset;

      baseColor.tiling  = data.baseColor.tiling;
      baseColor.offset  = data.baseColor.offset;
      baseColorOpacity = data.baseColorOpacity;

      mrao.tiling       = data.mrao.tiling;
      mrao.offset       = data.mrao.offset;
      mraoOpacity       = data.mraoOpacity;

      normal.tiling     = data.normal.tiling;
      normal.offset     = data.normal.offset;
      normalOpacity     = data.normalOpacity;
    }

    public bool           IsStreamed()
    {
      bool    streamed = false;

      for (int i = 0; i < (int)ChannelType.Count; ++i)
        if (GetChannel(ref this, i).asyncTextureInfo.hash.isValid)
          streamed = true;

      return streamed;
    }

    public Channel        opacity;
    public Channel        baseColor;
    [Range(0, 1)]
    public float          baseColorOpacity;
    public Channel        mrao;
    [Range(0, 1)]
    public float          mraoOpacity;
    public Channel        normal;
    [Range(0, 1)]
    public float          normalOpacity;
  }
}
