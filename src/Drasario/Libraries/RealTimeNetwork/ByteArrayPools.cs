/*
 * Hands out reusable byte arrays of a requested size so callers avoid a new allocation each time.
 * Each size has its own ring of up to 3000 arrays and a cursor of the last index handed out, and
 * both are guarded by one lock. Arrays are created only when the cursor first reaches a slot. The
 * same array comes back after 3000 more requests of that size, so a caller must finish with its
 * contents before then.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
   using Drasario.Common;
   using System.Collections.Generic;

   public class ByteArrayPools : TrueSingleton<ByteArrayPools>
   {
      private const int POOLS_SIZE = 3000;
      private Dictionary<int, int> _indexes;
      private Dictionary<int, List<byte[]>> _indexedByteArrayPools;

      public ByteArrayPools()
      {
         this._indexes = new Dictionary<int, int>();
         this._indexedByteArrayPools = new Dictionary<int, List<byte[]>>();
      }

      public byte[] Get(int size)
      {
         lock (this._indexedByteArrayPools)
         {
            List<byte[]> ByteArrayPool;
            this._indexedByteArrayPools.TryGetValue(size, out ByteArrayPool);

            if (ByteArrayPool == null)
            {
               ByteArrayPool = new List<byte[]>(POOLS_SIZE);
               this._indexedByteArrayPools[size] = ByteArrayPool;
               // Starting at -1 makes the first call return slot 0.
               this._indexes[size] = -1;
            }

            int NextIndex = (this._indexes[size] + 1);

            // Wraps the ring: after slot 2999 the cursor goes back to 0, so the 3001st request of
            // a size returns the same array as the first.
            if (NextIndex > (POOLS_SIZE - 1))
               NextIndex = 0;

            this._indexes[size] = NextIndex;

            // Fills the list up to the cursor, so a slot is allocated only on its first use.
            while (NextIndex > (ByteArrayPool.Count - 1))
               ByteArrayPool.Add(new byte[size]);

            return ByteArrayPool[NextIndex];
         }
      }

      protected override void OnNullify()
      {
         this._indexes.Clear();
         this._indexes = null;

         this._indexedByteArrayPools.Clear();
         this._indexedByteArrayPools = null;
      }
   }
}
