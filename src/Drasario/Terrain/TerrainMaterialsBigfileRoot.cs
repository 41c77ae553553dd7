/*
 * Stores the size and format of each terrain material texture type and a list of per-material
 * records, and reads or writes both through one Serialize method. The base class serializes first.
 * Then comes a count-prefixed run of (type as int, TextureInfo) pairs, then the materials list at
 * the serializer's current version. On read, the table is cleared and rebuilt, a new materials
 * list is filled, and each material's Owner is pointed back at this root. Lookups by texture type
 * fall back to -1 or GraphicsFormat.None when the type has no stored entry.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using System.Collections.Generic;

using Drasario.Streaming.BigFile;
using Drasario.Serialization;
using System;

namespace Drasario.Terrain
{
	public class TerrainMaterialsBigfileRoot : IBigFileRoot
	{
		/// <summary>
		/// Reported as the table-of-contents version; 0 is the only value this root knows.
		/// </summary>
		protected const byte SERIALIZED_LATEST_VERSION = 0;

		public List<TerrainMaterialsBigfileMaterialData> MaterialsData { get{ return _materialsData; } }

		private List<TerrainMaterialsBigfileMaterialData> _materialsData = new List<TerrainMaterialsBigfileMaterialData>();
		/// <summary>
		/// One entry per texture type; entries are added only while reading, and writing emits them
		/// in dictionary enumeration order.
		/// </summary>
		private Dictionary<TerrainMaterialScriptableObject.TerrainMaterialTextureType, TextureInfo> _textureInfoPerType = new Dictionary<TerrainMaterialScriptableObject.TerrainMaterialTextureType, TextureInfo>();

		/// <summary>
		/// Width doubles as the side size returned by GetTextureSideSize; height is stored but not
		/// read by the lookups here.
		/// </summary>
		private struct TextureInfo : ISerializable
		{
			public GraphicsFormat format;
			public int width;
			public int height;

			public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
			{
				// The enum goes through an int temporary so it serializes as its numeric value;
				// casting back stores the read value when reading and leaves the format unchanged
				// when writing.
				int tmpFormat = (int) format;
				serializer.Serialize(ref tmpFormat, "Format");
				format = (GraphicsFormat) tmpFormat;

				serializer.Serialize(ref width, "Width");
				serializer.Serialize(ref height, "Height");
			}
		}

		public TerrainMaterialsBigfileRoot(BigFile owner) : base(owner)
		{
		}

		public override byte GetTocSerializedLatestVersion()
		{
			return SERIALIZED_LATEST_VERSION;
		}

		public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			// Base data must come first, and reading must follow the exact write order: base,
			// texture info, then materials.
			base.Serialize(serializer, parentDataVersion);

			if (serializer.IsReading())
			{
				_textureInfoPerType.Clear();
				int textureInfoCount = 0;
				serializer.Serialize(ref textureInfoCount, "TextureInfoCount");
				for (int i = 0; i < textureInfoCount; ++i)
				{
					int type = 0;
					serializer.Serialize(ref type, "Type");
					TextureInfo info = default;
					serializer.SerializeObject(ref info, "Info");
					// Dictionary.Add throws if the stream holds the same type twice.
					_textureInfoPerType.Add((TerrainMaterialScriptableObject.TerrainMaterialTextureType)type, info);
				}

				_materialsData = new List<TerrainMaterialsBigfileMaterialData>();
				serializer.SerializeObjects(ref _materialsData, "Materials", serializer.GetCurrentVersion());
				// Owner is restored after loading so each material refers back to this root.
				foreach (TerrainMaterialsBigfileMaterialData materialData in _materialsData)
				{
					materialData.Owner = this;
				}
			}
			else
			{
				// The write path mirrors the read path field for field, so both sides stay in
				// step.
				int textureInfoCount = _textureInfoPerType.Count;
				serializer.Serialize(ref textureInfoCount, "TextureInfoCount");
				foreach (KeyValuePair<TerrainMaterialScriptableObject.TerrainMaterialTextureType, TextureInfo> pair in _textureInfoPerType)
				{
					int type = (int)pair.Key;
					serializer.Serialize(ref type, "Type");
					TextureInfo info = pair.Value;
					serializer.SerializeObject(ref info, "Info");
				}

				serializer.SerializeObjects(ref _materialsData, "Materials", serializer.GetCurrentVersion());
			}
		}

		/// <summary>
		/// Returns only the stored width as the side size, and -1 for a type with no entry.
		/// </summary>
		public int GetTextureSideSize(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureType)
		{
			if (_textureInfoPerType.TryGetValue(textureType, out TextureInfo info))
			{
				return info.width;
			}
			return -1;
		}

		public GraphicsFormat GetTextureFormat(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureType)
		{
			if (_textureInfoPerType.TryGetValue(textureType, out TextureInfo info))
			{
				return info.format;
			}
			return GraphicsFormat.None;
		}
	}
}
