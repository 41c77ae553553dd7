/*
 * Writes unsigned integers as little-endian bytes into one static buffer per width instead of a
 * new array each call. The returned array is that shared buffer, so the next call of the same
 * overload overwrites it. The lock covers only the writing, so callers must copy or use the bytes
 * before another call.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
   internal class NoGarbageBitConverter
   {
      private static byte[] uintBytesBuffer  = new byte[4];
      private static byte[] ulongBytesBuffer = new byte[8];

      private NoGarbageBitConverter()
      {
      }

      public static byte[] GetBytes(uint value)
      {
         lock (uintBytesBuffer)
         {
            // Lowest byte first: 0x12345678 becomes 78 56 34 12.
            uintBytesBuffer[0] = (byte)(value & 0x000000FF);
            uintBytesBuffer[1] = (byte)((value & 0x0000FF00) >> 8);
            uintBytesBuffer[2] = (byte)((value & 0x00FF0000) >> 16);
            uintBytesBuffer[3] = (byte)((value & 0xFF000000) >> 24);
            return uintBytesBuffer;
         }
     }

      public static byte[] GetBytes(ulong value)
      {
         lock (ulongBytesBuffer)
         {
            // Same little-endian order over eight bytes: byte n holds bits 8n to 8n+7.
            ulongBytesBuffer[0] = (byte)(value & 0x00000000000000FF);
            ulongBytesBuffer[1] = (byte)((value & 0x000000000000FF00) >> 8);
            ulongBytesBuffer[2] = (byte)((value & 0x0000000000FF0000) >> 16);
            ulongBytesBuffer[3] = (byte)((value & 0x00000000FF000000) >> 24);
            ulongBytesBuffer[4] = (byte)((value & 0x000000FF00000000) >> 32);
            ulongBytesBuffer[5] = (byte)((value & 0x0000FF0000000000) >> 40);
            ulongBytesBuffer[6] = (byte)((value & 0x00FF000000000000) >> 48);
            ulongBytesBuffer[7] = (byte)((value & 0xFF00000000000000) >> 56);
            return ulongBytesBuffer;
         }
      }
   }
}
