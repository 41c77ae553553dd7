/*
 * Packs decal textures into one texture atlas per material channel and hands out slot ids that
 * decals hold by reference count. RegisterTexture finds or fills a slot for either a loaded
 * Texture2D or a streamed texture identified by hash, and queues the slot for upload.
 * UploadIfRequired then copies loaded textures into the atlas and drives streamed ones through
 * UploadFileToTextureAtlas until they finish, notifying DecalManager. A slot whose count drops to
 * zero keeps its atlas content on a history list, so the same texture can be revived without
 * another upload; history slots are evicted oldest first when the atlas runs out of space. Create
 * builds the atlases and binds them as global shader textures; Destroy disposes them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Streaming;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using static Unity.Mathematics.math;

namespace Drasario.Graphics
{
  public class      DecalTextures
  {
    /// <summary>
    /// Streaming description of a texture; a valid hash marks it as streamed, and once it is
    /// placed, internalId holds its slot id.
    /// </summary>
    public struct AsyncTextureInfo
    {
      public Hash128                    hash;
      public TextureBigFileData.Description     description;
      public bool                       needToLoad;
      /// <summary>
      /// Stays set until the file read has been handed to the uploader; after that the slot only
      /// polls uploadHandle.
      /// </summary>
      public TextureBigFile.FileHandle  handle;
      public long                       fileOffset;
      public bool                       closeFile;
      public GraphicsIndexAllocator.AllocationHandle   uploadHandle;
      public int                        internalId;

      public static AsyncTextureInfo    Default => new AsyncTextureInfo();
    };

    private struct        TextureSlot
    {
      /// <summary>
      /// Atlas node holding the texture, or -1 when the slot owns no atlas space.
      /// </summary>
      public int          nodeIndex;
      /// <summary>
      /// Number of registrations using the slot; at zero the slot is listed as available.
      /// </summary>
      public int          instanceCount;
      public Texture2D    texture;
      public AsyncTextureInfo  asyncInfo;
      public RectInt      viewport;
      public int          srcBaseMip;
      public int          dstMaxMip;
    };

    // One atlas per decal mapping type
    private struct        Channel
    {
      public GraphicsTextureAtlas             atlas;
      public TextureSlot[]                    slots;
      public List<int>                        availableSlotIDs;
      /// <summary>
      /// Zero-count slots whose atlas content is still valid, oldest release first; each is also in
      /// availableSlotIDs.
      /// </summary>
      public List<int>                        historySlotIDs;
      public Dictionary<Texture2D, int>       slotIDFromTexture;
      public Dictionary<Hash128, int>         slotIDFromAsyncTexture;
      /// <summary>
      /// Slots registered but not yet copied or fully streamed into the atlas.
      /// </summary>
      public List<int>                        uploadSlotIds;
    }

    private static class            Uniforms
    {
      public static readonly int[]       GlobalDecalsTextureProperties = new int[(int)DecalMaterialData.ChannelType.Count]
      {
        Shader.PropertyToID("drasario_GlobalDecalsOpacityTexture"),
        Shader.PropertyToID("drasario_GlobalDecalsBaseColorTexture"),
        Shader.PropertyToID("drasario_GlobalDecalsMRAOTexture"),
        Shader.PropertyToID("drasario_GlobalDecalsNormalMapTexture")
      };

      public static readonly int[]       GlobalDecalsTextureTexelSizeProperties = new int[(int)DecalMaterialData.ChannelType.Count]
      {
        Shader.PropertyToID("drasario_GlobalDecalsOpacityTexture_TexelSize"),
        Shader.PropertyToID("drasario_GlobalDecalsBaseColorTexture_TexelSize"),
        Shader.PropertyToID("drasario_GlobalDecalsMRAOTexture_TexelSize"),
        Shader.PropertyToID("drasario_GlobalDecalsNormalMapTexture_TexelSize")
      };
    }

    /// <summary>
    /// Sets all four global decal atlas textures to null.
    /// </summary>
    public static void  BindEmptyResources()
    {
      for (int i = 0; i < (int)DecalMaterialData.ChannelType.Count; ++i)
        Shader.SetGlobalTexture(Uniforms.GlobalDecalsTextureProperties[i], null);
    }

    public static readonly int    MinimumTextureResolution = 8;
    public static readonly int    MaximumTextureResolution = 2048;
    public static readonly int    MaximumAtlasResolution = 8192;

    /// <summary>
    /// Returns the slot id, or -1 when the texture is null with no valid hash, or when no slot or
    /// atlas space is found. On success viewport holds the slot's atlas rectangle as UVs and maxMip
    /// its last mip; isLoading is true while a streamed texture has not yet arrived. For a new
    /// streamed texture the caller's asyncTextureInfo is updated in place.
    /// </summary>
    public int          RegisterTexture(int channelId, Texture2D texture, ref AsyncTextureInfo asyncTextureInfo, out bool isLoading, out Vector4 viewport, out int maxMip)
    {
      isLoading = false;
      viewport = new Vector4();
      maxMip = 0;
      ref var    channel = ref _channels[channelId];
      int        slotId;

      // Already registered?
      if (asyncTextureInfo.hash.isValid)
      {
        if (channel.slotIDFromAsyncTexture.TryGetValue(asyncTextureInfo.hash, out slotId))
        {
          // Reviving a zero-count slot takes it off both free lists, so it cannot be recycled
          // while it is in use again.
          if (channel.slots[slotId].instanceCount == 0)
          {
            channel.availableSlotIDs.Remove(slotId);
            channel.historySlotIDs.Remove(slotId);
          }

          // A streamed texture registered by another decal may still be loading.
          isLoading = channel.slots[slotId].asyncInfo.needToLoad;
          channel.slots[slotId].instanceCount += 1;
          viewport = channel.atlas.GetViewportUVs(channel.slots[slotId].viewport);
          maxMip = channel.slots[slotId].dstMaxMip;
          return slotId;
        }
      }
      else if (texture != null)
      {
        if (channel.slotIDFromTexture.TryGetValue(texture, out slotId))
        {
          if (channel.slots[slotId].instanceCount == 0)
          {
            channel.availableSlotIDs.Remove(slotId);
            channel.historySlotIDs.Remove(slotId);
          }

          channel.slots[slotId].instanceCount += 1;
          viewport = channel.atlas.GetViewportUVs(channel.slots[slotId].viewport);
          maxMip = channel.slots[slotId].dstMaxMip;
          return slotId;
        }
      }
      else
        return -1; // Null texture is always null

      // Is there a free slot?
      if (channel.availableSlotIDs.Count <= 0)
      {
        // Every slot has at least one registration.
        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum slot count");
        return -1;
      }
      // Is there a free slot for upload?
      if (channel.uploadSlotIds.Count >= channel.uploadSlotIds.Capacity)
      {
        // The upload queue is capped at the capacity it was created with, which equals the slot
        // count.
        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum upload slot count");
        return -1;
      }

      // Get best slot
      slotId = channel.availableSlotIDs[0];

      // Is there an slot to recycle ?
      if (channel.slots[slotId].nodeIndex != -1)
      {
        // The chosen free slot may still cache an old texture; its node and lookup entry are
        // dropped so the slot starts empty.
        channel.atlas.FreeNode(channel.slots[slotId].nodeIndex);
        channel.slots[slotId].nodeIndex = -1;
        if (channel.slots[slotId].asyncInfo.hash.isValid)
        {
          channel.slotIDFromAsyncTexture.Remove(channel.slots[slotId].asyncInfo.hash);
          channel.slots[slotId].asyncInfo = AsyncTextureInfo.Default;
        }
        else
        {
          channel.slotIDFromTexture.Remove(channel.slots[slotId].texture);
          channel.slots[slotId].texture = null;
        }
        channel.historySlotIDs.Remove(slotId);
      }

      // Request a spot in the atlas
      int             srcBaseMip;
      int             atlasWidth;
      int             atlasHeight;
      int             atlasMipCount;
      GraphicsFormat  atlasFormat;
      // Size, mip count and format come from the stream description for streamed textures and from
      // the Texture2D otherwise; a mip count below one is raised to one.
      if (asyncTextureInfo.hash.isValid)
      {
        atlasWidth = asyncTextureInfo.description.width;
        atlasHeight = asyncTextureInfo.description.height;
        atlasMipCount = asyncTextureInfo.description.mipCount;
        atlasFormat = asyncTextureInfo.description.graphicsFormat;
      }
      else
      {
        atlasWidth = texture.width;
        atlasHeight = texture.height;
        atlasMipCount = texture.mipmapCount;
        atlasFormat = texture.graphicsFormat;
      }
      atlasMipCount = Mathf.Max(atlasMipCount, 1);

      // The atlas may adjust the requested size and reports the source mip to start from, the last
      // mip to write and the depth level to place it at; on failure -1 is returned.
      if (!channel.atlas.TryGetTextureNodeDepth(texture, ref atlasWidth, ref atlasHeight, atlasMipCount, atlasFormat, out srcBaseMip, out maxMip, out var nodeDepth))
        return -1;

      int             nodeIndex;
      RectInt         nodeViewport;
      // Each failed placement evicts the oldest history slot and retries; with no history left,
      // registration fails.
      while (!channel.atlas.TryGetTextureNode(atlasWidth, atlasHeight, nodeDepth, out nodeIndex, out nodeViewport))
      {
        // Try to recyle, least used textures first
        if (channel.historySlotIDs.Count > 0)
        {
          // The evicted slot stays in availableSlotIDs, now without an atlas node, so it can be
          // picked as a fresh slot later.
          int   recycledSlotId = channel.historySlotIDs[0];
          channel.historySlotIDs.RemoveAt(0);
          channel.atlas.FreeNode(channel.slots[recycledSlotId].nodeIndex);
          channel.slots[recycledSlotId].nodeIndex = -1;
          if (channel.slots[recycledSlotId].asyncInfo.hash.isValid)
          {
            channel.slotIDFromAsyncTexture.Remove(channel.slots[recycledSlotId].asyncInfo.hash);
            channel.slots[recycledSlotId].asyncInfo = AsyncTextureInfo.Default;
          }
          else
          {
            channel.slotIDFromTexture.Remove(channel.slots[recycledSlotId].texture);
            channel.slots[recycledSlotId].texture = null;
          }
        }
        else
        {
          IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Failed to register texture, atlas is full");
          return -1;
        }
      }

      viewport = channel.atlas.GetViewportUVs(nodeViewport);
      // The slot leaves availableSlotIDs only here, after placement succeeded, so every failure
      // return above leaves it on that list.
      channel.availableSlotIDs.RemoveAt(0);

      channel.slots[slotId].nodeIndex = nodeIndex;
      channel.slots[slotId].texture = texture;
      channel.slots[slotId].asyncInfo = asyncTextureInfo;
      channel.slots[slotId].viewport = nodeViewport;
      channel.slots[slotId].srcBaseMip = srcBaseMip;
      channel.slots[slotId].dstMaxMip = maxMip;
      // A streamed slot keeps no Texture2D and is marked as loading; the updated info goes both to
      // the slot and back to the caller through the ref parameter.
      if (asyncTextureInfo.hash.isValid)
      {
        asyncTextureInfo.needToLoad = true;
        asyncTextureInfo.internalId = slotId;
        asyncTextureInfo.uploadHandle = GraphicsIndexAllocator.AllocationHandle.Invalid;

        channel.slots[slotId].texture = null;
        channel.slots[slotId].asyncInfo = asyncTextureInfo;
        isLoading = true;

        channel.slotIDFromAsyncTexture.Add(asyncTextureInfo.hash, slotId);
      }
      else
      {
        channel.slots[slotId].texture = texture;
        channel.slots[slotId].asyncInfo = AsyncTextureInfo.Default;
        channel.slotIDFromTexture.Add(texture, slotId);
      }

      // Every new slot waits in the upload queue until UploadIfRequired has written it into the
      // atlas.
      channel.uploadSlotIds.Add(slotId);
      channel.slots[slotId].instanceCount++;

      return slotId;
    }

    public void         UnregisterTexture(int channelId, int slotId)
    {
      // -1 is the failed-registration value and is ignored.
      if (slotId == -1)
        return;

      ref var    channel = ref _channels[channelId];

      channel.slots[slotId].instanceCount--;
      if (channel.slots[slotId].instanceCount == 0)
      {
        channel.availableSlotIDs.Add(slotId);

        // A zero-count slot still queued for upload has no usable pixels, so any pending stream is
        // cancelled and the slot is emptied completely; otherwise its atlas content is kept and it
        // goes to the end of the history list as the newest candidate for eviction.
        int     uploadSlotIdIdx = channel.uploadSlotIds.IndexOf(slotId);
        if (uploadSlotIdIdx != -1)
        {
          if (channel.slots[slotId].asyncInfo.hash.isValid && channel.slots[slotId].asyncInfo.needToLoad)
            UploadFileToTextureAtlas.Cancel(ref _uploadFileToTextureAtlas, channel.slots[slotId].asyncInfo.uploadHandle);
          channel.uploadSlotIds.RemoveAt(uploadSlotIdIdx);
          channel.atlas.FreeNode(channel.slots[slotId].nodeIndex);
          channel.slots[slotId].nodeIndex = -1;
          // The object cast compares the reference itself, bypassing Unity's overloaded equality
          // that reports destroyed objects as null, so a destroyed texture's entry is still
          // removed.
          if (channel.slots[slotId].asyncInfo.hash.isValid)
            channel.slotIDFromAsyncTexture.Remove(channel.slots[slotId].asyncInfo.hash);
          else if ((object)channel.slots[slotId].texture != null)
            channel.slotIDFromTexture.Remove(channel.slots[slotId].texture);
          channel.slots[slotId].texture = null;
          channel.slots[slotId].asyncInfo = AsyncTextureInfo.Default;
        }
        else
          channel.historySlotIDs.Add(slotId);
      }
    }

    public Vector4      GetViewportUVs(int channelId, int slotId)
    {
      if (slotId != -1)
      {
        ref var   channel = ref _channels[channelId];
        return channel.atlas.GetViewportUVs(channel.slots[slotId].viewport);
      }
      return Vector4.zero;
    }

    private Channel[]               _channels;

    private DecalQuality            _quality;
    private UploadFileToTextureAtlas      _uploadFileToTextureAtlas;

    public void         Create(DecalQuality quality, CommandBuffer commandBuffer)
    {
      _quality = quality;
      _channels = new Channel[(int)DecalMaterialData.ChannelType.Count];

      int    maximumMipResolution = 0;
      int    maximumMipCount = 0;
      for (int i = 0; i < (int)DecalMaterialData.ChannelType.Count; ++i)
      {
        // Example with default settings: resolution 512 in a 4096 atlas gives a split of 8; a
        // resolution above atlasResolution makes the atlas that wide with a split of 1.
        var     resolution = _quality.ChannelSettings[i].resolution;
        maximumMipResolution = Mathf.Max(maximumMipResolution, resolution);
        var     format = _quality.ChannelSettings[i].format;
        var     atlasWidth = Mathf.Max(resolution, _quality.ChannelSettings[i].atlasResolution);
        var     atlasSplit = atlasWidth / resolution;
        var     atlasDepth = _quality.ChannelSettings[i].atlasDepth;
        // Depth is limited to the resolution's mip count minus the mips GraphicsTextureAtlas
        // strips for this format and split, and to at least 1.
        var     effectiveMipCount = TextureHelper.GetTextureMipmapsCount(resolution) - GraphicsTextureAtlas.GetStrippedMipCount(format, atlasSplit);
        atlasDepth = Mathf.Clamp(atlasDepth, 1, effectiveMipCount); // at least one mip per magic atlas texture

        var     channel = new Channel();
        channel.atlas = new GraphicsTextureAtlas("DecalTextureAtlas", atlasWidth, atlasSplit, atlasDepth, format, FilterMode.Bilinear, 1, false);
        maximumMipCount = Mathf.Max(maximumMipCount, channel.atlas.Texture.mipmapCount);

        // The slot count equals the most nodes the atlas can hold; all slots start empty and
        // available.
        int    maximumSlotCount = channel.atlas.MaximumUsedNodeCount;
        channel.slots = new TextureSlot[maximumSlotCount];
        channel.availableSlotIDs = new List<int>(maximumSlotCount);
        channel.historySlotIDs = new List<int>(maximumSlotCount);

        for (int slotIt = 0; slotIt < maximumSlotCount; ++slotIt)
        {
          channel.slots[slotIt].nodeIndex = -1;
          channel.slots[slotIt].instanceCount = 0;
          channel.slots[slotIt].asyncInfo = AsyncTextureInfo.Default;
          channel.slots[slotIt].texture = null;
          channel.availableSlotIDs.Add(slotIt);
        }

        channel.slotIDFromAsyncTexture = new Dictionary<Hash128, int>(maximumSlotCount);
        channel.slotIDFromTexture = new Dictionary<Texture2D, int>(maximumSlotCount);
        channel.uploadSlotIds = new List<int>(maximumSlotCount);

        _channels[i] = channel;

        // Binds the atlas and its texel size as global shader values through the command buffer.
        commandBuffer.SetGlobalTexture(Uniforms.GlobalDecalsTextureProperties[i], _channels[i].atlas.Texture);
        commandBuffer.SetGlobalVector(Uniforms.GlobalDecalsTextureTexelSizeProperties[i], TextureHelper.GetTextureTexelSize(_channels[i].atlas.Texture));
      }

      // The streaming uploader is sized by the query cap and by the largest channel resolution and
      // mip count, so it can take a texture from any channel.
      _uploadFileToTextureAtlas = UploadFileToTextureAtlas.Create(_quality.MaximumStreamingQueriesCount, (uint)maximumMipResolution, (uint)maximumMipCount);
    }

    public void         Destroy()
    {
      if (_channels != null)
      {
        for (int i = 0; i < (int)DecalMaterialData.ChannelType.Count; ++i)
        {
          _channels[i].atlas.Dispose();
          _channels[i].atlas = null;
        }
        _channels = null;
      }
      _quality = null;
      UploadFileToTextureAtlas.Dispose(ref _uploadFileToTextureAtlas);
    }

    public bool         OnQualityChanged(DecalQuality quality)
    {
      // Only stores the new settings and reports whether any atlas is missing or differs from them
      // in width, format or split; it rebuilds nothing.
      _quality = quality;

      bool    hasChanged = false;
      for (int i = 0; i < (int)DecalMaterialData.ChannelType.Count; ++i)
      {
        var       resolution = _quality.ChannelSettings[i].resolution;
        var       atlasWidth = Mathf.Max(resolution, _quality.ChannelSettings[i].atlasResolution);
        var       atlasSplit = atlasWidth / resolution;
        hasChanged |= _channels[i].atlas.Texture == null
          || _channels[i].atlas.Texture.width != _quality.ChannelSettings[i].atlasResolution
          || _channels[i].atlas.Texture.graphicsFormat != _quality.ChannelSettings[i].format
          || _channels[i].atlas.Split != atlasSplit;
      }
      return hasChanged;
    }

    public void         UploadIfRequired(CommandBuffer commandBuffer)
    {
      commandBuffer.BeginSample("Upload Textures");

      // Advances pending streamed uploads before the queues are scanned.
      UploadFileToTextureAtlas.Execute(ref _uploadFileToTextureAtlas, commandBuffer);

      for (int it = 0; it < (int)DecalMaterialData.ChannelType.Count; ++it)
      {
        ref var   channel = ref _channels[it];
        int     textureToUploadCount = channel.uploadSlotIds.Count;

        for (int current = 0; current < textureToUploadCount; ++current)
        {
          var   textureSlotId = channel.uploadSlotIds[current];
          var   mustRemove = false;
          ref var   slot = ref channel.slots[textureSlotId];

          // If the texture is null, it's a Huge texture and needs to be streamed
          if (slot.asyncInfo.hash.isValid)
          {
            // Streamed slots stay queued until HandleAsyncTexture reports the whole transfer done.
            if (HandleAsyncTexture(it, textureSlotId))
              mustRemove = true;
          }
          else
          {
            // A loaded Texture2D is copied in one step, using the slot's viewport and mip range,
            // and leaves the queue at once.
            mustRemove = true;
            // Only upload when texture is a slot from the texture array
            channel.atlas.UploadTextureNode(commandBuffer, slot.texture, slot.viewport, slot.srcBaseMip, slot.dstMaxMip);
          }

          if (mustRemove)
          {
            // Stepping current back and shrinking the count makes the loop revisit the index the
            // next entry has shifted into.
            channel.uploadSlotIds.RemoveAt(current--);
            textureToUploadCount -= 1;
          }
        }

        // The atlases are rebound as globals on every call, whether or not anything was uploaded.
        commandBuffer.SetGlobalTexture(Uniforms.GlobalDecalsTextureProperties[it], _channels[it].atlas.Texture);
        commandBuffer.SetGlobalVector(Uniforms.GlobalDecalsTextureTexelSizeProperties[it], TextureHelper.GetTextureTexelSize(_channels[it].atlas.Texture));
      }

      commandBuffer.EndSample("Upload Textures");
    }

    /// <summary>
    /// Works in two phases: while the file handle is set, the read is offered to the uploader on
    /// each call; once it is accepted the handle is dropped, and later calls poll for completion.
    /// Returns true only when the upload has finished, after clearing the loading state and
    /// notifying DecalManager for this hash and channel.
    /// </summary>
    private bool        HandleAsyncTexture(int channelId, int slotId)
    {
      ref var     textureSlot = ref _channels[channelId].slots[slotId];
      ref var     asyncInfo = ref textureSlot.asyncInfo;

      if (asyncInfo.handle != null) // Do we need to load ?
      {
        var     sourceDescription = new UploadFileToTextureAtlas.SourceDescription()
        {
          width = asyncInfo.description.width,
          height = asyncInfo.description.height,
          format = asyncInfo.description.graphicsFormat,
          mipmapCount = asyncInfo.description.mipCount
        };
        var     destinationDescription = new UploadFileToTextureAtlas.DestinationDescription()
        {
          atlas = _channels[channelId].atlas,
          viewport = textureSlot.viewport,
          srcBaseMip = textureSlot.srcBaseMip,
          dstMaxMip = textureSlot.dstMaxMip
        };

        // If registration fails, the handle is kept and the request is retried on the next call.
        if (UploadFileToTextureAtlas.RegisterTextureUpload(ref _uploadFileToTextureAtlas, in sourceDescription, ref asyncInfo.handle.asyncHandle, asyncInfo.handle.path, asyncInfo.fileOffset, asyncInfo.closeFile, in destinationDescription, out asyncInfo.uploadHandle))
        {
          // Succeeded, we can throw the handle
          asyncInfo.handle = null;
        }
        return false;
      }
      else if (UploadFileToTextureAtlas.IsCompleted(in _uploadFileToTextureAtlas, asyncInfo.uploadHandle))
      {
        ref var asyncTextureInfo = ref textureSlot.asyncInfo;
        asyncTextureInfo.uploadHandle = GraphicsIndexAllocator.AllocationHandle.Invalid;
        asyncTextureInfo.needToLoad = false;
        DecalManager.NotifyAsyncTextureLoaded(asyncTextureInfo.hash, channelId);
        return true;
      }
      return false;
    }
  }
}
