/*
 * Holds a single uint index; the all-ones value is kept as Invalid, and IsValid only compares
 * against it.
 */
namespace Drasario.Graphics
{
	public struct GraphicsBindlessTextureHandle
	{
		public static bool IsValid(GraphicsBindlessTextureHandle hdl)
		{
			return hdl.index != InvalidValue;
		}

		public static readonly GraphicsBindlessTextureHandle Invalid = new GraphicsBindlessTextureHandle() { index = InvalidValue };
		private const uint InvalidValue = 0xFFFFFFFF;

		public uint index;
	}
}
