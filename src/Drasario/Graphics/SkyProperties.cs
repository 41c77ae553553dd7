/*
 * Reads the scene skybox material and records its texture, illuminance and rotation when it uses
 * the default skybox shader. It only marks the material as procedural when it uses the procedural
 * shader. A missing skybox or any other shader gives a default struct with a null material. The
 * type also holds the shader property IDs, keyword names and flag bits, and
 * ApplyProceduralKeywords turns those flags into local keyword toggles recorded on a command
 * buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
	public struct SkyProperties
	{
		public const string DefaultShaderName = "Drasario/3D/Misc/Skybox";
		public const string DefaultProceduralShaderName = "Drasario/SRP/Atmosphere/ProceduralSkybox";

		public static class Uniforms
		{
			/// <summary>
			/// The property IDs are resolved once during static initialisation and reused for every
			/// material read.
			/// </summary>
			public static readonly int EquiAreaTexProperty = Shader.PropertyToID("_EquiAreaTex");
			public static readonly int SkyIlluminanceProperty = Shader.PropertyToID("_SkyIlluminance");
			public static readonly int RotationProperty = Shader.PropertyToID("_Rotation");
		}

		public static SkyProperties Create()
		{
			var material = RenderSettings.skybox;
			if (material == null)
				return default;
			var name = material.shader.name;
			var isProcedural = false;
			// Shader names are matched exactly, case included. A renamed or variant shader falls
			// through to default.
			if (!name.Equals(DefaultShaderName))
			{
				if (name.Equals(DefaultProceduralShaderName))
				{
					isProcedural = true;
				}
				else
				{
					return default;
				}
			}

			// A procedural sky has no texture, an illuminance of 1 and a rotation of 0. Only the
			// default shader's values are read from the material.
			var properties = new SkyProperties()
			{
				material = material,
				texture = isProcedural ? null : material.mainTexture,
				illuminance = isProcedural ? 1f : material.GetFloat(Uniforms.SkyIlluminanceProperty),
				rotation = isProcedural ? 0f : material.GetFloat(Uniforms.RotationProperty),
				isProcedural = isProcedural
			};
			return properties;
		}

		public static class Keywords
		{
			public const string EnableSky = "DRASARIO_SKY_ENABLED";
			public const string EnableLightDisk = "ENABLE_LIGHT_DISKS";
			public const string EnableStars = "ENABLE_STARS";
			public const string RenderToCubemap = "RENDER_TO_CUBE_MAP";
		}

		public enum Flags
		{
			None = 0,
			EnableLightDisk = 1 << 0,
			EnableStars = 1 << 1,
			RenderToCubemap = 1 << 2,
			GenerateProcedural = 1 << 3,
			IncludeHDRI = 1 << 4,
			/// <summary>
			/// Setting all bits makes every flag test below succeed.
			/// </summary>
			Everything = -1,
		}

		/// <summary>
		/// Reads only the light disk, stars and cubemap bits. The sky keyword is always enabled.
		/// </summary>
		public static void ApplyProceduralKeywords(CommandBuffer cmdBuffer, Material material, Flags flags)
		{
			// The keywords are built against the material's current shader on every call.
			var localKeywordEnableSky = new LocalKeyword(material.shader, Keywords.EnableSky);
			var localKeywordEnableDisk = new LocalKeyword(material.shader, Keywords.EnableLightDisk);
			var localKeywordEnableStars = new LocalKeyword(material.shader, Keywords.EnableStars);
			var localKeywordRenderToCubemap = new LocalKeyword(material.shader, Keywords.RenderToCubemap);

			cmdBuffer.SetKeyword(material, ref localKeywordEnableSky, true);
			// The tested bits are positive, so any set bit yields a positive result. For example,
			// Everything & EnableLightDisk is 1.
			cmdBuffer.SetKeyword(material, ref localKeywordEnableDisk, (flags & Flags.EnableLightDisk) > 0);
			cmdBuffer.SetKeyword(material, ref localKeywordEnableStars, (flags & Flags.EnableStars) > 0);
			cmdBuffer.SetKeyword(material, ref localKeywordRenderToCubemap, (flags & Flags.RenderToCubemap) > 0);
		}

		public Material material;
		public Texture texture;
		public float illuminance;
		public float rotation;
		public bool isProcedural;
	}
}
