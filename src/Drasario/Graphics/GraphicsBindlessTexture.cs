/*
 * Packs a texture array index, a slice and a mip bias into one 32-bit word and unpacks them again.
 * The index takes bits 0 to 11, the slice bits 12 to 23 and the bias bits 24 to 31. The all-ones
 * word marks an invalid texture.
 */
namespace Drasario.Graphics
{
	public struct GraphicsBindlessTexture
	{
		public static GraphicsBindlessTexture Pack(uint arrayIndex, uint slice, int mipBias)
		{
			GraphicsBindlessTexture data;
			data.arrayIndex_Slice_Bias = arrayIndex & 0xFFF;
			data.arrayIndex_Slice_Bias |= (slice & 0xFFF) << 12;
			// The bias keeps only its low 8 bits, so a negative bias does not round-trip: Pack
			// with a bias of -1 stores 0xFF, and Unpack returns 255. Pack(4095, 4095, -1) gives
			// the same word as Invalid.
			data.arrayIndex_Slice_Bias |= (uint)((mipBias & 0xFF) << 24);
			return data;
		}
		public static void Unpack(GraphicsBindlessTexture texture, out uint arrayIndex, out uint slice, out int bias)
		{
			arrayIndex = texture.arrayIndex_Slice_Bias & 0xFFF;
			slice = (texture.arrayIndex_Slice_Bias >> 12) & 0xFFF;
			bias = (int)((texture.arrayIndex_Slice_Bias >> 24) & 0xFF);
		}
		public static bool IsValid(GraphicsBindlessTexture texture)
		{
			return texture.arrayIndex_Slice_Bias != InvalidValue;
		}
		public static GraphicsBindlessTexture Invalid = new GraphicsBindlessTexture() { arrayIndex_Slice_Bias = InvalidValue };
		public const uint InvalidValue = 0xFFFFFFFF;
		public uint arrayIndex_Slice_Bias;
	}
}
