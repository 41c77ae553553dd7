/*
 * Applies a separable Gaussian blur to a Texture3D on the GPU and returns a new Texture3D built
 * from the result. Blur3D copies the source into one of two random-write 3D render textures. Each
 * pass enabled by Flags (X, then Y, then Z) reads one texture and writes the other, sharing one
 * GPU buffer of normalized 1D weights built on the CPU. Everything is recorded into one
 * CommandBuffer, which ends with a readback into a native array. The buffer then runs
 * synchronously, and the bytes are loaded into a fresh uncompressed texture. BC4, BC6H and BC7
 * sources are turned into an uncompressed RGBA format first; other compressed formats are
 * rejected.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using Unity.Collections;
using Unity.Mathematics;

using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
	public static class ComputeTextureGaussianBlur
	{
		/// <summary>
		/// Bit flags for the blur axes; Blur3D tests only the three axis bits, so the other bits of
		/// Everything have no effect.
		/// </summary>
		[System.Flags]
		public enum Flags
		{
			None   = 0,
			BlurX  = 1 << 0,
			BlurY  = 1 << 1,
			BlurZ  = 1 << 2,
			Everything = ~0
		}

		/// <summary>
		/// Inputs for Blur3D. kernelSize is the number of weights and must be odd. The kernel names
		/// are looked up on shader, and flags picks the axes to blur.
		/// </summary>
		[System.Serializable]
		public struct Settings
		{
			public int kernelSize;
			public float kernelSigma;
			public ComputeShader shader;
			public string blurXKernelName;
			public string blurYKernelName;
			public string blurZKernelName;
			public string copyKernelName;
			public Flags flags;
		}

		public static class Uniforms
		{
			public static readonly int CopyTextureProperty        = Shader.PropertyToID("_CopyTexture");
			public static readonly int SourceTextureProperty      = Shader.PropertyToID("_SourceTexture");
			public static readonly int DestinationTextureProperty = Shader.PropertyToID("_DestinationTexture");
			public static readonly int KernelBufferProperty       = Shader.PropertyToID("_KernelBuffer");
			public static readonly int KernelRadiusProperty        = Shader.PropertyToID("_KernelRadius");
			public static readonly int DimensionProperty          = Shader.PropertyToID("_Dimension");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetGaussian(float x, float sigma)
		{
			// Evaluates exp(-x²/(2σ²)) / sqrt(2πσ²). The constant factor cancels out once
			// ComputeGaussianKernel1D divides by the sum.
			float a = 2.0f * sigma * sigma;
			return math.exp(-(x * x) / a) / math.sqrt(math.PI * a);
		}

		/// <summary>
		/// Fills size weights centred on the middle entry and then divides each weight by their
		/// total, so the weights add up to 1 for any sigma. For example, size 5 samples the offsets
		/// -2, -1, 0, 1, 2.
		/// </summary>
		private static unsafe void ComputeGaussianKernel1D(float* dest, uint size, float sigma)
		{
			float kernelSum = 0.0f;
			for (int i = 0; i < size; ++i)
			{
				float result = GetGaussian(i - (int)(size / 2), sigma);
				kernelSum += result;
				dest[i] = result;
			}

			for (int i = 0; i < size; ++i)
			{
				dest[i] /= kernelSum;
			}
		}
		
		public static unsafe Texture3D Blur3D(in Settings settings, Texture3D source, bool recompress = true)
		{
			// Only odd sizes have a single centre tap; with size 5 the radius below becomes
			// (5-1)/2 = 2, one centre tap plus two on each side.
			if (settings.kernelSize % 2 == 0)
			{
				IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ComputeTextureGaussianBlur),
					"Kernel size should be an odd number.");
				return null;
			}
			
			// If no axis bit is set, the source object itself is returned, not a copy.
			if (((int)settings.flags & ((int)Flags.BlurX | (int)Flags.BlurY | (int)Flags.BlurZ)) <= 0)
			{
				IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ComputeTextureGaussianBlur),
					"No Blur specified in Flags.");
				return source;
			}
			
			var textureWidth = source.width;
			var textureHeight = source.height;
			var textureDepth = source.depth;
			var kernelRadius = (settings.kernelSize - 1) / 2;
			
			var cmd = new CommandBuffer { name = nameof(ComputeTextureGaussianBlur) };

			var textureAttribute = TextureHelper.GetTextureAttribute(source.format);
			
			GraphicsFormat graphicsFormat = source.graphicsFormat;
			TextureFormat textureFormat = source.format;
			// Compressed sources cannot be written as random-write targets, so the working and
			// output format becomes an uncompressed one: RGBA32 for BC4 and BC7, RGBAHalf for
			// BC6H. The returned texture stays in that format.
			if ((textureAttribute.flags & TextureAttributeFlags.Compressed) > 0)
			{
				if (source.format == TextureFormat.BC4 || 
				    source.format == TextureFormat.BC6H ||
				    source.format == TextureFormat.BC7)
				{
					switch (source.format)
					{
						case TextureFormat.BC4:
							graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
							textureFormat = TextureFormat.RGBA32;
							break;
						case TextureFormat.BC6H:
							graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
							textureFormat = TextureFormat.RGBAHalf;
							break;
						case TextureFormat.BC7:
							graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
							textureFormat = TextureFormat.RGBA32;
							break;
					}
				}
				else
				{
					IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ComputeTextureGaussianBlur),
						$"{source.format} is not supported.");
					return null;
				}
			}

			// A single-mip 3D target with random write, so the compute kernels can write to it
			// directly.
			var textureDescriptor = new RenderTextureDescriptor(textureWidth, textureHeight)
			{
				useMipMap = false,
				autoGenerateMips = false,
				mipCount = 1,
				depthBufferBits = 0,
				enableRandomWrite = true,
				graphicsFormat = graphicsFormat,
				volumeDepth = textureDepth,
				msaaSamples = 1,
				dimension = TextureDimension.Tex3D,
				stencilFormat = GraphicsFormat.None,
				shadowSamplingMode = ShadowSamplingMode.None
			};

			// Two targets are enough because each pass reads one and writes the other.
			RenderTexture[] tempTextures = new RenderTexture[2];

			for (int i = 0; i < tempTextures.Length; i++)
			{
				tempTextures[i] = new RenderTexture(textureDescriptor);
				tempTextures[i].name = $"GaussianBlurTexture_{i}";
				tempTextures[i].Create();
			}

			{
				// The copy into tempTextures[0] means the first enabled blur pass always reads
				// index 0.
				var copyKernel = ComputeKernel.TryCreate(settings.shader, settings.copyKernelName);

				// Compute dispatch
				var dispatchSize = new Vector3Int( 
					(textureWidth  + copyKernel.X - 1) / copyKernel.X, 
					(textureHeight + copyKernel.Y - 1) / copyKernel.Y, 
					(textureDepth  + copyKernel.Z - 1) / copyKernel.Z);
				
				copyKernel.SetComputeTextureParam(cmd, Uniforms.CopyTextureProperty, source);
				copyKernel.SetComputeTextureParam(cmd, Uniforms.DestinationTextureProperty, tempTextures[0]);
				
				// Each group count is a rounded-up division, for example (100 + 8 - 1) / 8 = 13
				// groups for 100 texels with 8 threads per group.
				copyKernel.Dispatch(cmd, dispatchSize);

				var kernelBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, settings.kernelSize, sizeof(float));
				kernelBuffer.name = "GaussianBlur.KernelBuffer";

				{
					int lastBufferIndex = 0;
					// Compute kernel
					var blurKernels = new[]
					{
						ComputeKernel.TryCreate(settings.shader, settings.blurXKernelName),
						ComputeKernel.TryCreate(settings.shader, settings.blurYKernelName),
						ComputeKernel.TryCreate(settings.shader, settings.blurZKernelName)
					};
					
					// Compute CPU Kernel Size
					{
						// The weights are built in temporary CPU memory, uploaded once, and
						// released, and then all three kernels share the same GPU buffer.
						var cpuKernel = new NativeArray<float>(settings.kernelSize, Allocator.Temp, NativeArrayOptions.ClearMemory);
						ComputeGaussianKernel1D((float*)NativeArrayUnsafeUtility.GetUnsafePtr(cpuKernel), (uint)settings.kernelSize, settings.kernelSigma);
						kernelBuffer.SetData(cpuKernel);
						cpuKernel.Dispose();

						for (int i = 0; i < blurKernels.Length; i++)
							blurKernels[i].SetComputeBufferParam(cmd, Uniforms.KernelBufferProperty, kernelBuffer);
						
						// The radius is set on the shader as a whole, so it applies to every blur
						// kernel.
						cmd.SetComputeIntParam(settings.shader, Uniforms.KernelRadiusProperty, kernelRadius);
					

						// BlurX
						{
							// The indices swap after each pass. With X and Y enabled, X reads 0
							// and writes 1, then Y reads 1 and writes 0, so lastBufferIndex ends
							// at 0. With only Z enabled, Z reads 0 and writes 1.
							int bufferIndex = 0;
							int bufferOutIndex = 1;
							if ((settings.flags & Flags.BlurX) > 0)
							{
								var kernel = blurKernels[0];
								dispatchSize = new Vector3Int( 
									(textureWidth + kernel.X - 1) / kernel.X, 
									(textureHeight + kernel.Y - 1) / kernel.Y, 
									(textureDepth + kernel.Z - 1) / kernel.Z);
					
								// Dimension carries the length of the axis being blurred (width,
								// height or depth for the X, Y or Z pass).
								cmd.SetComputeIntParam(settings.shader, Uniforms.DimensionProperty, textureWidth);
					
								kernel.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, tempTextures[bufferIndex]);
								kernel.SetComputeTextureParam(cmd, Uniforms.DestinationTextureProperty, tempTextures[bufferOutIndex]);
								
								kernel.Dispatch(cmd, dispatchSize);
					
								lastBufferIndex = bufferOutIndex;
								// Ping pong
								bufferOutIndex = bufferIndex;
								bufferIndex = lastBufferIndex;
							}

							if ((settings.flags & Flags.BlurY) > 0)
							{
								var kernel = blurKernels[1];
								dispatchSize = new Vector3Int( 
									(textureWidth + kernel.X - 1) / kernel.X, 
									(textureHeight + kernel.Y - 1) / kernel.Y, 
									(textureDepth + kernel.Z - 1) / kernel.Z);
					
								cmd.SetComputeIntParam(settings.shader, Uniforms.DimensionProperty, textureHeight);
					
								kernel.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, tempTextures[bufferIndex]);
								kernel.SetComputeTextureParam(cmd, Uniforms.DestinationTextureProperty, tempTextures[bufferOutIndex]);
								
								kernel.Dispatch(cmd, dispatchSize);
					
								lastBufferIndex = bufferOutIndex;
								// Ping pong
								bufferOutIndex = bufferIndex;
								bufferIndex = lastBufferIndex;
							}
							
							if ((settings.flags & Flags.BlurZ) > 0)
							{
								var kernel = blurKernels[2];
								dispatchSize = new Vector3Int( 
									(textureWidth + kernel.X - 1) / kernel.X, 
									(textureHeight + kernel.Y - 1) / kernel.Y, 
									(textureDepth + kernel.Z - 1) / kernel.Z);
					
								cmd.SetComputeIntParam(settings.shader, Uniforms.DimensionProperty, textureDepth);
					
								kernel.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, tempTextures[bufferIndex]);
								kernel.SetComputeTextureParam(cmd, Uniforms.DestinationTextureProperty, tempTextures[bufferOutIndex]);
								
								kernel.Dispatch(cmd, dispatchSize);
								
								lastBufferIndex = bufferOutIndex;
								// Ping pong
								bufferOutIndex = bufferIndex;
								bufferIndex = lastBufferIndex;
							}
						}
					}

					// lastBufferIndex points at the output of the last pass that ran.
					var readbackTarget = tempTextures[lastBufferIndex];

					var textureAttrib = TextureHelper.GetTextureAttribute(textureFormat);
					// Byte count is texel count times bits per pixel of the uncompressed format,
					// divided by 8; for example 64x64x64 at 32 bits per pixel gives 1,048,576
					// bytes.
					var newTextureData = new NativeArray<byte>((int)(textureWidth * textureHeight * textureDepth * textureAttrib.bitsPerPixel) / 8, Allocator.Temp, NativeArrayOptions.ClearMemory);
					cmd.RequestAsyncReadbackIntoNativeArray(ref newTextureData, readbackTarget, OnTextureCompleted);
					// The wait is recorded right after the readback, so newTextureData is filled
					// by the time the command buffer has run and SetPixelData reads it.
					cmd.WaitAllAsyncReadbackRequests();

					// Dispatch
					UnityEngine.Graphics.ExecuteCommandBuffer(cmd);

					cmd.Dispose();

					// Remove Temporary Stuff
					for (int i = 0; i < tempTextures.Length; i++)
					{
						GraphicsHelper.DisposeRenderTexture(ref tempTextures[i]);
					}
	
					kernelBuffer.Dispose();
			
					// Recreate Texture 3D
					var newTexture = new Texture3D(textureWidth, textureHeight, textureDepth, textureFormat, false);
					newTexture.SetPixelData(newTextureData, 0);
					newTextureData.Dispose();
					return newTexture;
				}
			}
		}
		
		private static void OnTextureCompleted(AsyncGPUReadbackRequest request)
		{
		}

		/// <summary>
		/// Four 16-bit channels, 8 bytes per texel, which is the per-texel layout of RGBAHalf.
		/// </summary>
		public struct ColorRGBAHalf
		{
			public ushort r, g, b, a;
		}

		/// <summary>
		/// Compresses a Texture3D one depth slice at a time through compressFunc, which receives
		/// the source slice pointer, width, height, a fixed 1.0 and the destination slice pointer.
		/// The loop stops at the first slice that fails, and the slices after it stay zero-filled
		/// in the result.
		/// </summary>
		private static unsafe Texture3D BCnCompress(Texture3D source, TextureAttribute attrib, TextureFormat destinationFormat, System.Func<System.IntPtr, int, int, float, System.IntPtr, bool> compressFunc)
		{
			var texPtr = (byte*)source.GetPixelData<byte>(0).GetUnsafePtr();
			var sourceAttrib = TextureHelper.GetTextureAttribute(source.format);

			var compressData = new byte[(int)(source.width * source.height * source.depth * attrib.bitsPerPixel) / 8];

			fixed (byte* compressDataPtr = compressData)
			{
				int offset = 0;
				int offset2 = 0;

				for (int i = 0; i < source.depth; i++)
				{
					var compressDataSlicePtr = compressDataPtr + offset;
					var texSlicePtr = texPtr + offset2;

					if (!compressFunc((System.IntPtr)texSlicePtr, source.width, source.height, 1.0f, (System.IntPtr)compressDataSlicePtr))
					{
						IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ComputeTextureGaussianBlur),
							$"Unable to compress slice {i} to BC6H.");
						break;
					}
				
					// Source and destination offsets move by different amounts because each
					// advances by one slice in its own format's bits per pixel.
					offset += (int)(source.width * source.height * attrib.bitsPerPixel) / 8;
					offset2 += (int)(source.width * source.height * sourceAttrib.bitsPerPixel) / 8;
				}
			}

			var texture = new Texture3D(source.width, source.height, source.depth, destinationFormat, false);
			texture.SetPixelData(compressData, 0);

			return texture;
		}
	}
}
