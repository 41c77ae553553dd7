/*
 * Groups textures by format into Texture2DArrays and starts a load for a slice only once GPU
 * feedback names it. Create sizes every array to the largest clamped texture it holds, numbers
 * slices globally across arrays, and packs each texture's array, slice and mip bias into a
 * GraphicsBindlessTextureDescription. RefreshFeedback resizes the feedback buffers to the render
 * size, and CopyToReadback queues their contents for reading. ProcessFeedback reads the packed
 * values back and launches one load request per slice that is not yet marked. Dispose releases the
 * buffers, the requests and the arrays.
 */
using Drasario.Graphics;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
	/// <summary>
	/// Streams texture slices into one Texture2DArray per format. GPU feedback names which slices
	/// to request.
	/// </summary>
	public struct StreamingTextureArrayMipSystem
	{
		public struct TextureArray
		{
			/// <summary>
			/// firstSlice is the global index of this array's slice 0; sliceCount is the number of
			/// textures placed in it.
			/// </summary>
			public Texture2DArray texture;
			public uint firstSlice;
			public uint sliceCount;
		}

		public struct TextureCopyToPhysicalHandle
		{
			public uint index;
		}

		public enum TextureCopyToPhysicalType
		{
			None = 0,
			LowMipAtlas = 1,
			Page = 2
		}

		public struct TextureCopyToPhysicalElement
		{
			public static TextureCopyToPhysicalElement Invalid;

			public const int InvalidIndex = -1;
			public const int UnusedIndex = -2;

			public TextureCopyToPhysicalType type;
			public TextureCopyToPhysicalHandle texture;
			public GraphicsBindlessTextureHandle handle;
			public bool isResident;
			public uint destOffsetX;
			public uint destOffsetY;
			public uint destIndex;
			public GraphicsFence fence;

			// internal state
			public uint index;
			public int nextFree;
		}

		public struct TextureDescription
		{
			public AssetGUID guid;
			public GraphicsBindlessTextureHandle handle;
			public int width;
			public int height;
			public int mipCount;
			/// <summary>
			/// Index into the formats passed to Create; it chooses which array the texture joins.
			/// </summary>
			public uint arrayIndex;
		}

		public struct TextureArrayDescription
		{
			public int width;
			public int height;
			public int mipCount;
			public GraphicsFormat format;
			public TextureWrapMode wrapMode;
			public FilterMode filterMode;
			public bool aniso;
			public int sliceCount;
		}

		/// <summary>
		/// Render size assumed for the first feedback buffers.
		/// </summary>
		public static readonly Vector2Int Resolution_4k = new Vector2Int(3840, 2160);

		/// <summary>
		/// One feedback buffer per material indirection, all of the same size.
		/// </summary>
		public NativeFeedbackBuffer<uint>[] feedbacks;
		/// <summary>
		/// Indexed by global slice; true once a load request for that slice has been launched.
		/// </summary>
		public bool[] uploadedTextureSlices;
		public TextureArrayDescription[] textureArrayDescs;
		public TextureArray[] textureArrays;
		public GraphicsBindlessTextureDescription[] textures;
		public StreamingTextureArrayMipSettings settings;
		/// <summary>
		/// Created with room for one request per texture.
		/// </summary>
		public ResourceRequestContainer<GraphicsBindlessTextureDescription> requests;

		public static StreamingTextureArrayMipSystem Create(in StreamingTextureArrayMipSettings settings, in GraphicsBindlessTextureFormatDescription[] formats, in TextureDescription[] textures, uint maxTextureSize)
		{
			var system = new StreamingTextureArrayMipSystem();
			// The first feedback buffers are sized for 4K. RefreshFeedback resizes them to the
			// real render size.
			var feedbackSize = ComputeFeedbackSize(Resolution_4k, (int)settings.feedbackResolutionFactor);

			system.settings = settings;
			system.feedbacks = new NativeFeedbackBuffer<uint>[settings.materialIndirectionCount];
			system.textureArrays = new TextureArray[formats.Length];
			system.textureArrayDescs = new TextureArrayDescription[formats.Length];
			system.textures = new GraphicsBindlessTextureDescription[textures.Length];
			system.uploadedTextureSlices = new bool[textures.Length];
			system.requests = ResourceRequestContainer<GraphicsBindlessTextureDescription>.Create((uint)textures.Length);

			for (uint i = 0; i < system.feedbacks.Length; i++)
			{
				system.feedbacks[i] = NativeFeedbackBuffer<uint>.Create(settings.clearBufferShader, feedbackSize, false);
			}

			for (int arrayIndex = 0; arrayIndex < formats.Length; ++arrayIndex)
			{
				var format = formats[arrayIndex];
				var graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(format.format, format.srgb);
				// Sizes start at 0, and the loop below grows them.
				system.textureArrayDescs[arrayIndex] = new TextureArrayDescription()
				{
					format = graphicsFormat,
					width = 0,
					height = 0,
					mipCount = 0,
					sliceCount = 0,
					aniso = true,
					filterMode = FilterMode.Trilinear,
					wrapMode = TextureWrapMode.Repeat
				};
			}

			for (int i = 0; i < textures.Length; ++i)
			{
				var description = textures[i];
				var arrayIndex = description.arrayIndex;
				ref var arrayDescription = ref system.textureArrayDescs[arrayIndex];
				// Each array grows to the largest clamped texture it holds. Smaller textures use
				// its lower mips.
				var desiredWidth = Mathf.Max(arrayDescription.width, description.width);
				var desiredHeight = Mathf.Max(arrayDescription.height, description.height);
				var desiredMipCount = Mathf.Max(arrayDescription.mipCount, description.mipCount);
				// The clamp runs on the running maximum, so the stored size is always the clamped
				// one.
				TextureHelper.ComputeClampTexture((int)maxTextureSize, ref desiredWidth, ref desiredHeight, ref desiredMipCount);
				arrayDescription.width = desiredWidth;
				arrayDescription.height = desiredHeight;
				arrayDescription.mipCount = desiredMipCount;
				// sliceCount counts the textures in this array.
				arrayDescription.sliceCount++;
			}

			// setup the texture arrays
			var currentSliceIndex = 0;
			// Per-array counters give each texture its slice, in input order.
			var slicesCounts = new uint[formats.Length];
			for (int arrayIndex = 0; arrayIndex < formats.Length; ++arrayIndex)
			{
				var desc = system.textureArrayDescs[arrayIndex];
				system.textureArrays[arrayIndex] = new TextureArray()
				{
					texture = CreateTextureArray(desc),
					firstSlice = (uint)currentSliceIndex,
					sliceCount = (uint)desc.sliceCount,
				};
				slicesCounts[arrayIndex] = 0;
				// Slices are numbered globally across arrays. E.g. arrays of 3 and 5 slices start
				// at 0 and 3.
				currentSliceIndex += desc.sliceCount;
			}

			// setup the bindless texture arrays array
			for (int i = 0; i < textures.Length; ++i)
			{
				var description = textures[i];
				var arrayIndex = description.arrayIndex;
				// Slices are taken per array in input order, matching the sliceCount counted
				// above.
				var slice = slicesCounts[arrayIndex]++;

				var textureWidth = description.width;
				var textureHeight = description.height;
				var textureMipCount = description.mipCount;
				TextureHelper.ComputeClampTexture((int)maxTextureSize, ref textureWidth, ref textureHeight, ref textureMipCount);

				// Extra top mips that this texture skips in the array. E.g. array 10 mips, texture
				// 8 gives a bias of 2.
				var textureMipBias = system.textureArrayDescs[arrayIndex].mipCount - textureMipCount;
				var pack = new GraphicsBindlessTextureDescription()
				{
					guid = description.guid,
					handle = description.handle,
					texture = GraphicsBindlessTexture.Pack(arrayIndex, slice, textureMipBias) // mips will be shared with arrayDesc
				};
				// Entries are stored by global slice index, which is the index feedback lookups
				// use later.
				var textureIndex = system.textureArrays[arrayIndex].firstSlice + slice;
				system.textures[textureIndex] = pack;
			}

			return system;
		}

		public static unsafe void ProcessFeedback(ref StreamingTextureArrayMipSystem system)
		{
			// There is nothing to do before Create or after Dispose, when no arrays exist.
			if (system.textureArrays == null || system.textureArrays.Length == 0)
			{
				return;
			}

			for (uint index = 0; index < system.feedbacks.Length; ++index)
			{
				// count is the number of values in the readback buffer; a buffer with none is not
				// mapped.
				var count = system.feedbacks[index].readbackBuffer.count;
				if (count > 0)
				{
					var values = NativeFeedbackBuffer<uint>.MapRead(system.feedbacks[index]);

					for (uint i = 0; i < count; i++)
					{
						GraphicsBindlessTexture bindlessTexture;
						// Each value holds one packed array index, slice and bias; invalid ones
						// are skipped.
						bindlessTexture.arrayIndex_Slice_Bias = *(values + i);
						if (GraphicsBindlessTexture.IsValid(bindlessTexture))
						{
							GraphicsBindlessTexture.Unpack(bindlessTexture, out var arrayIndex, out var slice, out var bias);
							// Feedback values with an array index out of range are skipped.
							if (arrayIndex < system.textureArrays.Length)
							{
								var textureIndex = system.textureArrays[arrayIndex].firstSlice + slice;
								// This is the same global index under which Create stored the
								// texture's description.
								if (!system.uploadedTextureSlices[textureIndex])
								{
									if (ResourceRequestContainer<GraphicsBindlessTextureDescription>.TryLaunchRequest(ref system.requests, system.textures[textureIndex]))
									{
										// Marked only when a request was started, so a refused
										// request is tried again on later feedback.
										system.uploadedTextureSlices[textureIndex] = true;
									}
								}
							}
						}
					}

					// Each MapRead is paired with this UnmapRead on the same buffer.
					NativeFeedbackBuffer<uint>.UnmapRead(system.feedbacks[index]);
				}
			}
		}

		public static void RefreshFeedback(ref StreamingTextureArrayMipSystem system, CommandBuffer cmdBuffer, in StreamingTextureArrayMipRenderParameters renderParams)
		{
			// Uses the current render size with the same factor that Create used.
			var feedbackSize = ComputeFeedbackSize(new Vector2Int(renderParams.width, renderParams.height), (int)system.settings.feedbackResolutionFactor);
			for (uint i = 0; i < system.feedbacks.Length; i++)
			{
				NativeFeedbackBuffer<uint>.Refresh(ref system.feedbacks[i], cmdBuffer, feedbackSize);
			}
		}

		private static uint ComputeFeedbackSize(Vector2Int size, int resolutionFactor)
		{
			// Ceiling division, with a factor below 1 treated as 1. E.g. 3840x2160 with factor 4
			// gives 960*540.
			var x = (size.x + (resolutionFactor - 1)) / Unity.Mathematics.math.max(1, resolutionFactor);
			var y = (size.y + (resolutionFactor - 1)) / Unity.Mathematics.math.max(1, resolutionFactor);
			// Each side is at least 1, so a zero-sized render still gives one entry. E.g. 1921 by
			// 1 with factor 2 gives 961 by 1.
			x = Unity.Mathematics.math.max(1, x);
			y = Unity.Mathematics.math.max(1, y);
			return (uint)(x * y);
		}

		public static void CopyToReadback(ref StreamingTextureArrayMipSystem system, CommandBuffer cmdBuffer)
		{
			for (uint i = 0; i < system.feedbacks.Length; i++)
			{
				NativeFeedbackBuffer<uint>.CopyToReadback(ref system.feedbacks[i], cmdBuffer);
			}
		}

		public static void Dispose(ref StreamingTextureArrayMipSystem system)
		{
			if (system.feedbacks != null)
			{
				for (uint i = 0; i < system.feedbacks.Length; i++)
				{
					NativeFeedbackBuffer<uint>.Dispose(ref system.feedbacks[i]);
				}
				system.feedbacks = null;
			}

			// The requests are disposed whether or not feedbacks were set.
			ResourceRequestContainer<GraphicsBindlessTextureDescription>.Dispose(ref system.requests);

			if (system.textureArrays != null)
			{
				for (int i = 0; i < system.textureArrays.Length; i++)
				{
					var textureArray = system.textureArrays[i];
					if (textureArray.texture != null)
					{
						// Destroy is deferred and only allowed in play mode. The editor needs
						// DestroyImmediate.
						if (Application.isPlaying)
						{
							UnityEngine.Object.Destroy(textureArray.texture);
						}
						else
						{
							UnityEngine.Object.DestroyImmediate(textureArray.texture);
						}
					}
				}
				// Nulling the arrays makes a later ProcessFeedback return early and a second
				// Dispose skip them.
				system.textureArrays = null;
			}
		}

		public static void ApplyTextures(in StreamingTextureArrayMipSystem system)
		{
			for (int i = 0; i < system.textureArrays.Length; i++)
			{
				// updateMipmaps false keeps the mips as uploaded instead of regenerating them from
				// mip 0; makeNoLongerReadable false keeps the CPU copy, so later slices can still
				// be written.
				system.textureArrays[i].texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
			}
		}

		private static Texture2DArray CreateTextureArray(in TextureArrayDescription desc)
		{
			// MipChain together with desc.mipCount creates exactly that many mips.
			var textureCreationFlags = TextureCreationFlags.MipChain;
			var textureArray = new Texture2DArray(desc.width, desc.height, desc.sliceCount, desc.format, textureCreationFlags, desc.mipCount);
			// The anisotropic level is 5 when aniso is set, otherwise 1.
			textureArray.anisoLevel = (desc.aniso) ? 5 : 1;
			textureArray.filterMode = desc.filterMode;
			textureArray.wrapMode = desc.wrapMode;
			return textureArray;
		}
	}
}
