/*
 * Measures a texture on the GPU by running a list of compute kernels from one shader in order over
 * the texture. All of them write one shared TextureInfos record, which is read back after the
 * command buffer has run. The input texture and the output buffer are bound globally, and two
 * global keywords pick the cube, 3D or plain 2D path. The component recomputes the result into a
 * serialized field each time it is enabled, in edit mode as well.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
	[ExecuteAlways]
	public class ComputeTextureInfos : MonoBehaviour
	{
		public static class Uniforms
		{
			public static readonly int TextureInputProperty       = Shader.PropertyToID("_Input");
			public static readonly int BufferOutputProperty       = Shader.PropertyToID("_Output");
		}
		
		public static class Keywords
		{
			public const string UseTextureCube  = "USE_TEXTURE_CUBE";
			public const string UseTexture3D    = "USE_TEXTURE_3D";
		}

		[System.Serializable]
		public struct TextureInfos
		{
			/// <summary>
			/// Three uints and a three-float Vector3 make six 4-byte fields, 24 bytes. This stride
			/// must match the struct layout the shader writes.
			/// </summary>
			public static int Stride => 6 * 4;
			public uint maxBrightness;
			public uint cumulatedBrightness;
			public uint pixelCount;
			public Vector3 maxBrightnessDirection;
		}

		[SerializeField]
		private ComputeShader _computeShader;
		
		[SerializeField]
		private string[] _kernelNames;
		
		[SerializeField]
		private Texture _inputTexture;

		[SerializeField]
		private TextureInfos _outputInfos;
		
		
		/// <summary>
		/// With ExecuteAlways this also runs in the editor, so enabling the component refreshes the
		/// shown infos without entering play mode.
		/// </summary>
		private void OnEnable()
		{
			_outputInfos = Compute(_inputTexture, _computeShader, _kernelNames);
		}

		static void SetKeywords(CommandBuffer buffer, TextureDimension textureDimension)
		{
			switch (textureDimension)
			{
				case TextureDimension.Cube:
				{
					buffer.EnableShaderKeyword(Keywords.UseTextureCube);
					buffer.DisableShaderKeyword(Keywords.UseTexture3D);
					break;
				}

				case TextureDimension.Tex3D:
				{
					buffer.DisableShaderKeyword(Keywords.UseTextureCube);
					buffer.EnableShaderKeyword(Keywords.UseTexture3D);
					break;
				}
				
				default:
				{
					buffer.DisableShaderKeyword(Keywords.UseTextureCube);
					buffer.DisableShaderKeyword(Keywords.UseTexture3D);
					break;
				}
			}
		}

		/// <summary>
		/// The Z group count for the dispatch: 6 for a cubemap, the slice count for 3D and 2D array
		/// textures, and 1 otherwise. It is passed on as given, not divided by the kernel's Z group
		/// size.
		/// </summary>
		static int GetTextureDepth(Texture texture)
		{
			int kernelGroupDepth = 1;
			if (texture.dimension == TextureDimension.Cube)
			{
				kernelGroupDepth = 6;
			}
			
			if (texture.dimension == TextureDimension.Tex3D)
			{
				kernelGroupDepth = texture is RenderTexture rt3D ? rt3D.volumeDepth : ((Texture3D)texture).depth;
			}
			
			if (texture.dimension == TextureDimension.Tex2DArray)
			{
				kernelGroupDepth = texture is RenderTexture rtArray ? rtArray.volumeDepth : ((Texture2DArray)texture).depth;
			}

			return kernelGroupDepth;
		}

		public static TextureInfos Compute(Texture texture, ComputeShader computeShader, string[] kernelNames)
		{
			// Empty Return
			var emptyResult = new TextureInfos{};

			// Any missing input, or an empty kernel name below, returns a zeroed TextureInfos
			// without touching the GPU.
			if (texture == null || computeShader == null || kernelNames == null || kernelNames.Length == 0)
				return emptyResult;
			
			foreach (var k in kernelNames)
			{
				if (string.IsNullOrEmpty(k))
					return emptyResult;
			}

			var bufferResult = new[] { new TextureInfos() };
			var buffer = new CommandBuffer();
			var outputBuffer = new ComputeBuffer(1, TextureInfos.Stride);
			outputBuffer.name = "TextureInfosOutputBuffer";
			// The buffer is cleared to zero before any kernel runs, so the kernels start from a
			// zeroed record.
			outputBuffer.SetData(bufferResult);
			int groupDepth            = GetTextureDepth(texture);
			
			var kernel = ComputeKernel.TryCreate(computeShader, kernelNames[0]);
			// For example, a 256x256 cubemap with 8x8 groups gives 32x32x6 groups.
			int threadGroupX = (texture.width + kernel.X - 1) / kernel.X;
			int threadGruopY = (texture.height + kernel.Y - 1) / kernel.Y;

			// Global bindings let every kernel in the list see the same texture and output buffer
			// without binding them for each kernel.
			buffer.SetGlobalTexture(Uniforms.TextureInputProperty, texture);
			buffer.SetGlobalBuffer(Uniforms.BufferOutputProperty, outputBuffer);

			SetKeywords(buffer, texture.dimension);
			kernel.Dispatch(buffer, threadGroupX, threadGruopY, groupDepth);

			// Later kernels run in list order after the first one, with the same global bindings
			// and keywords, each with group counts from its own thread group sizes.
			for (int i = 1; i < kernelNames.Length; i++)
			{
				var kernel2 = ComputeKernel.TryCreate(computeShader, kernelNames[i]);
				int threadGroupX2 = (texture.width + kernel2.X - 1) / kernel2.X;
				int threadGruopY2 = (texture.height + kernel2.Y - 1) / kernel2.Y;
				kernel2.Dispatch(buffer, threadGroupX2, threadGruopY2, groupDepth);
			}
			
			UnityEngine.Graphics.ExecuteCommandBuffer(buffer);
			
			// GetData reads back synchronously after ExecuteCommandBuffer, so the returned record
			// holds what the last kernel left in the buffer.
			outputBuffer.GetData(bufferResult);

			emptyResult = bufferResult[0];
			
			buffer.Dispose();
			outputBuffer.Dispose();
			
			return emptyResult;
		}

	}
}
